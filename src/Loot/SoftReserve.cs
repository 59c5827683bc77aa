using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ValheimMMO.Party;
using ValheimMMO.Social;
using UnityEngine;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Soft reserve: the leader opens reservations and members declare up to two items they want
    /// (`sr <item>`). The leader keeps the shared list and broadcasts it to the whole party/raid, so a
    /// drop can be matched to the members who reserved it.
    /// </summary>
    public static class SoftReserve
    {
        public const int MaxPerMember = 2;
        public const int MaxItemLength = 48;

        /// <summary>memberKey -> items. Readable by anyone for display; only the leader edits and broadcasts.</summary>
        public static readonly Dictionary<string, List<string>> Reserves = new Dictionary<string, List<string>>();
        /// <summary>Reservation window flag, broadcast with the reserves; Version goes up on every local change.</summary>
        public static bool Open;
        public static int Version;

        public static string CleanItem(string item) => ChatChannels.Clean(item, true, MaxItemLength);

        /// <summary>There's a reserve list (party or raid) this character sees.</summary>
        public static bool Active => PartyManager.InParty && Reserves.Values.Any(l => l.Count > 0);

        public static void RegisterRpcs(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>("ValheimMMO_SrState", RPC_State);
            // Remote text is cleaned before booking, and the sender's peer id string is used as
            // the member key.
            rpc.Register<string>("ValheimMMO_SrAdd", (sender, item) => LeaderAdd(sender.ToString(), CleanItem(item)));
            rpc.Register("ValheimMMO_SrClear", sender => LeaderClear(sender.ToString()));
        }

        /// <summary>
        /// Does this reserved item name mean this item? Case/punctuation-insensitive; matches the prefab
        /// name, the localized name, or a part of the localized name of at least 5 letters.
        /// </summary>
        static string Norm(string s) => Regex.Replace(Regex.Replace(s ?? "", "<[^>]*>", ""), @"[\s_'\-]", "").ToLowerInvariant();
        public static bool Matches(string reserve, ItemDrop.ItemData item)
        {
            // Norm removes rich-text tags, whitespace, underscores, apostrophes and hyphens, then
            // lowercases. "Iron_Sword" becomes "ironsword".
            string r = Norm(reserve);
            if (r.Length < 3 || item == null) return false;
            string prefab = Norm(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            string name = Norm(Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name);
            // A reserve can match part of a name only if it has at least 5 letters. For
            // "ironsword", "sword" matches but "iron" does not.
            return r == prefab || r == name || (name.Length > 0 && name.Contains(r) && r.Length >= 5);
        }
        public static bool MatchesPrefab(string reserve, string prefab)
        {
            string r = Norm(reserve);
            return r.Length >= 3 && r == Norm(prefab);
        }

        /// <summary>Every party/raid member whose reserve list names this item, in party order.</summary>
        public static List<PartyMember> ReserversOf(ItemDrop.ItemData item) => PartyManager.Members
            .Where(m => Reserves.TryGetValue(m.Key, out var l) && l.Any(r => Matches(r, item))).ToList();

        /// <summary>`sr ...`: no args lists; "clear" drops yours; "open"/"close"/"reset" are the leader's; "<item>" reserves for you. Anyone can ask; the leader books it.</summary>
        public static string Command(string args)
        {
            if (!PartyManager.InParty) return "Soft reserve needs a party or raid";
            string a = (args ?? "").Trim();
            string low = a.ToLowerInvariant();
            if (low == "" || low == "list") return List();
            if (low == "open" || low == "close" || low == "reset")
            {
                if (!PartyManager.IsLeader) return "Only the leader can open, close or reset soft reserves";
                // Reset empties the lists but leaves the open/closed state as it was.
                if (low == "reset") Reserves.Clear(); else Open = low == "open";
                Changed();
                PartyChat.Show(null, low == "open" ? $"Soft reserves are open: type  sr <item>  (up to {MaxPerMember})." : low == "close" ? "Soft reserves are closed." : "Soft reserves were reset.", "#ffd75e");
                Broadcast();
                return "";
            }
            string me = PartyManager.MyPeer.ToString();
            if (low == "clear")
            {
                if (PartyManager.IsLeader) LeaderClear(me);
                else ZRoutedRpc.instance.InvokeRoutedRPC(PartyManager.LeaderPeer, "ValheimMMO_SrClear");
                return "Clearing your soft reserves";
            }
            if (a.Length > MaxItemLength) return "That item name is too long";
            a = CleanItem(a);
            if (PartyManager.IsLeader) return LeaderAdd(me, a) ?? "";
            ZRoutedRpc.instance.InvokeRoutedRPC(PartyManager.LeaderPeer, "ValheimMMO_SrAdd", a);
            return "Reserving " + a + "...";
        }

        static string List()
        {
            if (!Active) return Open ? "Soft reserves are open; nobody has reserved anything yet" : "No soft reserves";
            var rows = PartyManager.Members.Where(m => Reserves.TryGetValue(m.Key, out var l) && l.Count > 0)
                .Select(m => m.Name + ": " + string.Join(", ", Reserves[m.Key].ToArray()));
            return (Open ? "Soft reserves (open)\n" : "Soft reserves (closed)\n") + string.Join("\n", rows.ToArray());
        }

        /// <summary>Book a reservation. Returns the error for a local requester, null if the error went to a remote one, or "" if accepted.</summary>
        static string LeaderAdd(string memberKey, string item)
        {
            // A request routed to a peer that isn't the leader is ignored.
            if (!PartyManager.IsLeader) return null;
            var me = PartyManager.Members.FirstOrDefault(x => x.Key == memberKey);
            if (me == null) return null;
            string err = null;
            if (!Open) err = "Soft reserves are closed";
            else if (string.IsNullOrWhiteSpace(item) || Norm(item).Length < 3) err = "Name the item (at least " + 3 + " letters)";
            else
            {
                // A list may be created and then left empty after an error. Active and List skip
                // empty lists.
                if (!Reserves.TryGetValue(memberKey, out var list)) Reserves[memberKey] = list = new List<string>();
                if (list.Count >= MaxPerMember) err = $"You already reserved {MaxPerMember} items (sr clear to start over)";
                else if (list.Any(r => Norm(r) == Norm(item))) err = "You already reserved " + item;
                else list.Add(item.Trim());
            }
            if (err != null)
            {
                // A local requester gets the error as the return value, a remote one gets it
                // through the ValheimMMO_RollResult RPC, and a simulated member gets nothing.
                if (PartyManager.Self(me)) return err;
                if (!me.Simulated) ZRoutedRpc.instance.InvokeRoutedRPC(me.PeerId, "ValheimMMO_RollResult", err);
                return null;
            }
            Changed();
            LootRolls.Announce(me.Name + " soft-reserves " + item.Trim());
            Broadcast();
            return "";
        }

        static void LeaderClear(string memberKey)
        {
            // If the member had nothing reserved, nothing is broadcast.
            if (!PartyManager.IsLeader || !Reserves.Remove(memberKey)) return;
            Changed();
            Broadcast();
        }

        static void Changed() => Version++;

        static void Broadcast()
        {
            var pkg = new ZPackage();
            pkg.Write(Open);
            pkg.Write(Reserves.Count);
            // The layout is open flag, entry count, then per entry the key, item count and items.
            // RPC_State reads it in this same order.
            foreach (var kv in Reserves) { pkg.Write(kv.Key); pkg.Write(kv.Value.Count); foreach (var it in kv.Value) pkg.Write(it); }
            byte[] bytes = pkg.GetArray();
            // The bytes are built once and wrapped in a new ZPackage for each recipient. The
            // leader is skipped because it holds the source list, and simulated members are
            // skipped.
            foreach (var m in PartyManager.Members)
                if (!m.Simulated && !PartyManager.Self(m)) ZRoutedRpc.instance.InvokeRoutedRPC(m.PeerId, "ValheimMMO_SrState", new ZPackage(bytes));
        }

        static void RPC_State(long sender, ZPackage pkg)
        {
            // Only the leader's list is accepted. Each update replaces the whole local list, so a
            // member never merges state on their own.
            if (sender != PartyManager.LeaderPeer) return;   // forged
            Open = pkg.ReadBool();
            Reserves.Clear();
            // Counts from the wire are capped at 30 entries and MaxPerMember items each, so a
            // large count can't drive a long read loop.
            int n = Mathf.Min(pkg.ReadInt(), 30);
            for (int i = 0; i < n; i++)
            {
                string key = pkg.ReadString();
                int cnt = Mathf.Min(pkg.ReadInt(), MaxPerMember);
                var items = new List<string>();
                // Items are cleaned again on arrival, and any that clean down to empty are
                // dropped.
                for (int j = 0; j < cnt; j++) { string it = CleanItem(pkg.ReadString()); if (it.Length > 0) items.Add(it); }
                // Keys over 40 characters are read but not kept.
                if (key.Length <= 40) Reserves[key] = items;
            }
            Changed();
        }

        /// <summary>Called each frame: without a party the reserves are dropped and the window closed.</summary>
        public static void Tick()
        {
            // Clears only when there is something to clear, so Version is not bumped every frame.
            if (!PartyManager.InParty && (Reserves.Count > 0 || Open)) { Reserves.Clear(); Open = false; Changed(); }
        }

        public static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("sr", "<item> | clear | list | open | close | reset - soft reserve raid loot", args =>
            {
                // With fewer than two args, only the command word was typed, which lists the
                // reserves.
                string msg = Command(args.Length >= 2 ? args.ArgsAll : "");
                if (!string.IsNullOrEmpty(msg)) PartyChat.Show(null, msg, "#ffd75e");
            });
        }
    }
}
