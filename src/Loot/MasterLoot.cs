using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Party;

namespace ValheimMMO.Loot
{
    // The leader looting for the party (see readme "Loot modes"). A drop
    // a member picks up is sent to the leader, who sees each member's
    // hint and decides. When time runs out the leader keeps the item.
    public static class MasterLoot
    {
        public static readonly List<Entry> Pending = new List<Entry>();

        // Recent decisions, kept so members can see where an item went.
        public static readonly List<Given> Log = new List<Given>();
        public static int Version;
        private static int _counter;
        public const float Expiry = 300f;

        // A buddy asks the leader about a found item, and the leader asks
        // each member back for a hint: their upgrade score and their worn
        // level, one number against another (readme "Loot modes").
        private const string AskRpc = "ValheimMMO_MlAsk";
        private const string HintRpc = "ValheimMMO_MlHint";

        public static void RegisterRpcs(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>("ValheimMMO_MasterLoot", RPC_Receive);
            rpc.Register<int, ZPackage>(AskRpc, RPC_Ask);
            rpc.Register<int, float, int, bool>(HintRpc, RPC_Hint);
            // The server lists the items it holds; the leader sees
            // them on his own ML window and decides.
            rpc.Register<string, ZPackage, float>("ValheimMMO_MlHeld", RPC_Held);
            rpc.Register<string>("ValheimMMO_MlDone", RPC_Done);
        }

        // Only the server this client is on speaks for ML.
        private static bool FromServer(long sender)
        {
            if (ZNet.instance == null) return false;
            if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null && sender == server.m_uid;
        }

        private static void RPC_Held(long sender, string id, ZPackage pkg, float seconds)
        {
            if (!FromServer(sender) || string.IsNullOrEmpty(id)
                || Pending.Any(e => e.ServerId == id)) return;
            ItemDrop.ItemData item = ItemCodec.Unpack(pkg);
            if (item == null) return;
            Entry entry = new Entry { Id = ++_counter, ServerId = id, Item = item,
                ExpiresAt = Time.time + Mathf.Clamp(seconds, 5f, Expiry) };
            Pending.Add(entry);
            Version++;
            AskHints(entry);
        }

        // The server gave it to someone, or it came back: the decision
        // is over; a window still open on the item closes itself.
        private static void RPC_Done(long sender, string id)
        {
            if (!FromServer(sender)) return;
            if (Pending.RemoveAll(e => e.ServerId == id) > 0) Version++;
        }

        // True while the pending list names this very item instance
        // as one held by the server.
        public static bool IsServerHeld(ItemDrop.ItemData item) =>
            Pending.Any(e => e.ServerId != null && ReferenceEquals(e.Item, item));

        // A drop a member has picked up with Master Loot on.
        public static void Add(ItemDrop.ItemData item)
        {
            if (PartyManager.IsLeader) { Keep(item); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(PartyManager.LeaderPeer,
                "ValheimMMO_MasterLoot", ItemCodec.Pack(item));
        }

        // An item handed over by the server takes the same path as a
        // drop picked up here.
        public static void ReceiveFromServer(ItemDrop.ItemData item) => Keep(item);

        private static void RPC_Receive(long sender, ZPackage pkg)
        {
            if (!PartyManager.Members.Any(m => !m.Simulated && m.PeerId == sender)) return;
            ItemDrop.ItemData item = ItemCodec.Unpack(pkg);
            if (item != null) Keep(item);
        }

        // Outside a party, or when not the leader, the item lands on the
        // player's own LootWindow.
        private static void Keep(ItemDrop.ItemData item)
        {
            if (!PartyManager.InParty || !PartyManager.IsLeader) { GiveToSelf(item); return; }
            Entry entry = new Entry { Id = ++_counter, Item = item,
                ExpiresAt = Time.time + Expiry };
            Pending.Add(entry);
            Version++;
            AskHints(entry);
            // Everyone sees that loot is waiting on the leader.
            LootRolls.Announce(ItemCodec.DisplayName(item) + " waits for the master looter");
        }

        // Each member reports what the item is worth to them and how
        // worn what they have is. The leader's own numbers need no RPC:
        // they are read here. Simulated members only get whether they
        // can use the item.
        private static void AskHints(Entry e)
        {
            foreach (PartyMember m in PartyManager.Members)
            {
                if (PartyManager.Self(m)) e.Hints[m.Key] = LocalHint(e.Item);
                else if (m.Simulated)
                    e.Hints[m.Key] = new Hint { CanUse = ItemRoles.CanNeed(e.Item, m.ClassId), At = Time.time };
                else ZRoutedRpc.instance?.InvokeRoutedRPC(m.PeerId, AskRpc, e.Id, ItemCodec.Pack(e.Item));
            }
        }

        private static Hint LocalHint(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            string cls = player != null ? ProgressionData.Get(player).ClassId : "";
            float score = ItemComparison.UpgradeScore(player, item, out int worn);
            // Not usable for this class, or armour the class cannot
            // wear: not a contender.
            bool fits = ItemRoles.CanNeed(item, cls)
                && !ArmorWeights.Blocks(ClassRegistry.Get(cls), item);
            return new Hint { Score = score, WornLevel = worn, CanUse = fits, At = Time.time };
        }

        private static void RPC_Ask(long sender, int id, ZPackage pkg)
        {
            if (sender != PartyManager.LeaderPeer) return;
            ItemDrop.ItemData item = ItemCodec.Unpack(pkg);
            if (item == null) return;
            Hint h = LocalHint(item);
            ZRoutedRpc.instance?.InvokeRoutedRPC(sender, HintRpc, id, h.Score, h.WornLevel, h.CanUse);
        }

        private static void RPC_Hint(long sender, int id, float score, int wornLevel, bool canUse)
        {
            Entry e = Pending.FirstOrDefault(x => x.Id == id);
            PartyMember m = PartyManager.Members.FirstOrDefault(x => !x.Simulated && x.PeerId == sender);
            if (e == null || m == null || float.IsNaN(score)) return;
            e.Hints[m.Key] = new Hint
            {
                Score = Mathf.Clamp(score, -9999f, 9999f),
                WornLevel = Mathf.Clamp(wornLevel, 0, 999),
                CanUse = canUse,
                At = Time.time
            };
            Version++;
        }

        // Someone is not supposed to get this item: it is a legendary
        // bound to another class, a named item meant for a class someone
        // in the party plays, or it has not been discovered yet.
        // Null = allowed.
        public static string Refusal(Entry entry, PartyMember member)
        {
            string owner = Legendaries.ClassOf(entry.Item);
            if (owner != null && LegendaryDrops.MemberClass(member) != owner)
                return "only a " + Legendaries.ClassName(owner);
            string named = NamedItems.ClassOf(entry.Item);
            if (named != null && LegendaryDrops.MemberClass(member) != named
                && PartyManager.Members.Any(m => LegendaryDrops.MemberClass(m) == named))
                return "for a " + Legendaries.ClassName(named);
            if (!Discovery.CanReceive(entry.Item, member)) return "not discovered";
            return null;
        }

        // Whether an armour piece fits what the member can wear: the
        // weight's name, with a note when the class cannot wear it.
        public static string ArmorHint(ItemDrop.ItemData item, PartyMember m, out bool fits)
        {
            fits = true;
            if (item == null || !ArmorWeights.IsWeighted(item)) return null;
            ArmorWeight w = ArmorWeights.Of(item);
            if (w == ArmorWeight.None) return null;
            ClassDef def = ClassRegistry.Get(LegendaryDrops.MemberClass(m));
            fits = def == null || ArmorWeights.Allows(def, w);
            return ArmorWeights.Name(w) + (fits ? "" : ": can't wear");
        }

        // Who the leader's give window offers the item to, best fit
        // first: refused members last, then those who can use it, then
        // by hint score, then by name.
        public static List<PartyMember> Candidates(Entry e) =>
            PartyManager.Members
                .OrderBy(m => Refusal(e, m) != null)
                .ThenByDescending(m => e.Hints.TryGetValue(m.Key, out Hint h) && h.CanUse)
                .ThenByDescending(m => e.Hints.TryGetValue(m.Key, out Hint h) ? h.Score : -10000f)
                .ThenBy(m => m.Name)
                .ToList();

        public static void Assign(Entry entry, PartyMember member)
        {
            string refusal = Refusal(entry, member);
            if (refusal != null)
            {
                PartyChat.Show(null, ItemCodec.DisplayName(entry.Item) + " can't go to " + member.Name
                    + ": " + refusal, "#ffd75e");
                return;
            }
            if (entry.ServerId != null) // the server holding the item hands it over
            {
                ZRoutedRpc.instance?.InvokeRoutedRPC("ValheimMMO_MlGive", entry.ServerId, member.Name ?? "");
                Record(entry.Item, member.Name, "given");
                return;
            }
            if (!Pending.Remove(entry)) return;
            Version++;
            string leaderName = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "The leader";
            LootRolls.Announce(leaderName + " gives " + ItemCodec.DisplayName(entry.Item) + " to " + member.Name);
            Record(entry.Item, member.Name, "given");
            if (PartyManager.Self(member)) { GiveToSelf(entry.Item); return; }
            LootDistributor.GiveTo(member, entry.Item, Vector3.zero);
        }

        // The leader lets everyone roll for the item (Need / Greed / Pass).
        // A server-held item is rolled for by the server.
        public static void Roll(Entry entry)
        {
            if (entry.ServerId != null)
            {
                ZRoutedRpc.instance?.InvokeRoutedRPC("ValheimMMO_MlGive", entry.ServerId, "");
                Record(entry.Item, "everyone", "to a roll");
                return;
            }
            if (!Pending.Remove(entry)) return;
            Version++;
            Player player = Player.m_localPlayer;
            LootRolls.Announce(ItemCodec.DisplayName(entry.Item) + ": the master looter lets everyone roll (Need / Greed / Pass)");
            Record(entry.Item, "everyone", "to a roll");
            LootRolls.Start(entry.Item, player != null ? player.transform.position : Vector3.zero, null, null);
        }

        // Record what the master looter did with an item.
        private static void Record(ItemDrop.ItemData item, string to, string how)
        {
            Log.Add(new Given { At = Time.time, Item = ItemCodec.DisplayName(item), To = to, How = how,
                Rarity = LootRoller.GetRarity(item) });
            if (Log.Count > 60) Log.RemoveAt(0);
            Version++;
        }

        // One decision of the master looter: which item went to whom,
        // and how.
        public class Given
        {
            public float At;
            public string Item;
            public string To;
            public string How;
            public Rarity Rarity;
        }

        // Expired entries: the leader keeps the item. Server-held entries
        // are dropped 30 seconds after their expiry.
        public static void Tick()
        {
            if (Pending.Count == 0) return;
            bool mine = PartyManager.InParty && PartyManager.IsLeader
                && PartyManager.Mode == LootMode.MasterLooter;
            foreach (Entry e in Pending.ToArray())
            {
                if (e.ServerId != null)
                {
                    // The server expires its own listing; the entry here
                    // is simply dropped.
                    if (Time.time >= e.ExpiresAt + 30f) { Pending.Remove(e); Version++; }
                    continue;
                }
                if (mine && Time.time < e.ExpiresAt) continue;
                Pending.Remove(e);
                Version++;
                GiveToSelf(e.Item);
                Record(e.Item, Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "the master looter", "kept (time ran out)");
                if (PartyManager.InParty)
                    LootRolls.Announce("Nobody was given " + ItemCodec.DisplayName(e.Item) + ": the master looter keeps it");
            }
        }

        private static void GiveToSelf(ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            if (p != null) LootWindow.Add(item, p.transform.position + Vector3.up);
        }

        public class Hint
        {
            public float Score;
            public int WornLevel;
            public bool CanUse;
            public float At;
        }

        public class Entry
        {
            public int Id;
            // Set when the item is held by the server: the leader's ML
            // window decides, and the answer goes back to the server.
            public string ServerId;
            public ItemDrop.ItemData Item;
            public float ExpiresAt;
            public readonly Dictionary<string, Hint> Hints = new Dictionary<string, Hint>();
        }
    }
}
