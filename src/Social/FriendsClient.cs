/*
 * Keeps this client's copy of the host's friends state and sends every friend action to the host
 * as a routed RPC carrying an op name and one string argument. Tick must run regularly: it
 * registers the three incoming handlers once per ZRoutedRpc instance, asks for the list once per
 * local player, and clears State when there is no RPC instance. Each state arrival replaces State
 * whole and bumps Version, and requests that are new since the last state raise a toast.
 * Online/offline notes always reach Log but go through Show only while notices are on; the console
 * commands and group-invite helpers sit on top of these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.UI;

namespace ValheimMMO.Social
{
    // Client side of friends: requests and answers go to the host, whose state
    // (lists, requests, who is online) comes back as JSON; the panel reads the
    // latest, and toast+chat notices pop when a friend's online state changes.
    public static class FriendsClient
    {
        public const string FriendColor = "#7fccff";
        /// <summary>
        /// Friend notice lines: each line passes through ClientChat.Show with this list, and
        /// RPC_Note appends here directly when notices are off.
        /// </summary>
        public static readonly System.Collections.Generic.List<string> Log = new System.Collections.Generic.List<string>();

        static BepInEx.Configuration.ConfigEntry<bool> _notices;

        // Whether "friend is online/offline" notices show in chat; the toggle
        // button in the Friends panel flips it.
        public static bool NoticesOn
        {
            // An entry not bound yet counts as on, so notices show before Bind runs.
            get { return _notices == null || _notices.Value; }
        }

        public static void ToggleNotices()
        {
            // Before Bind there is nothing to flip, and NoticesOn keeps reading true.
            if (_notices != null) _notices.Value = !_notices.Value;
        }
        public static FriendsView State { get; private set; }
        /// <summary>
        /// Bumped on every state arrival, even a null or unchanged one, so a panel comparing it
        /// with the value it last drew redraws each time.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>
        /// The RPC instance the handlers were registered on; when a reconnect brings a new
        /// instance, they are registered on it again.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// The local Player object the list was last asked for; a different object (another
        /// character or a new session) triggers another "list" request.
        /// </summary>
        static Player _helloFor;

        public static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            _notices = config.Bind("Social", "FriendNotices", true,
                "Tell me in chat when a friend comes online or goes offline");
        }

        public static void Tick()
        {
            // With no RPC instance, everything resets, so the next connection registers again and
            // fetches a fresh list.
            if (ZRoutedRpc.instance == null)
            {
                _registeredOn = null;
                State = null;
                _helloFor = null;
                return;
            }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>("ValheimMMO_FriendState", RPC_State);
                _registeredOn.Register<string>("ValheimMMO_FriendMsg", (sender, text) => Show(text));
                _registeredOn.Register<string, bool>("ValheimMMO_FriendNote", RPC_Note);
            }
            Player p = Player.m_localPlayer;
            if (p != null && _helloFor != p)
            {
                _helloFor = p;
                Request("list");
            }
        }

        public static void Request(string op, string arg = "")
        {
            // Dropped without notice when not connected or when Friends reads off; a null arg goes
            // out as "".
            if (ZRoutedRpc.instance == null || !FeatureSwitches.Friends) return;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_FriendReq", op, arg ?? "");
        }

        public static void Add(string name, string note = null)
        {
            // The note rides after a "|": Add("Ann", "hi") sends op "add" with "Ann|hi", and with
            // no note just "Ann".
            Request("add", note == null ? name : name + "|" + note);
        }
        public static void Remove(string name) { Request("remove", name); }
        public static void Accept(string name) { Request("accept", name); }
        public static void Decline(string name) { Request("decline", name); }
        public static void Cancel(string name) { Request("cancel", name); }

        public static bool Asked(string name)
        {
            // Name match ignores case; false until a state has arrived.
            return State?.Outgoing != null && System.Linq.Enumerable.Any(State.Outgoing, r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsFriend(string name)
        {
            return State?.Friends != null && System.Linq.Enumerable.Any(State.Friends, f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static int IncomingCount
        {
            get { return State?.Incoming?.Length ?? 0; }
        }

        public static void Show(string line)
        {
            ClientChat.Show(Log, FriendColor, line);
        }

        // ----- server -> client -----

        static void RPC_State(long sender, string json)
        {
            FriendsView old = State;
            // An empty payload clears the state rather than keeping the old one.
            State = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<FriendsView>(json);
            Version++;
            // A request that just appeared is toasted without another round trip.
            if (old != null && State?.Incoming != null)
                foreach (FriendsView.Pending r in State.Incoming)
                    if (old.Incoming == null || !System.Linq.Enumerable.Any(old.Incoming, x => string.Equals(x.Name, r.Name, StringComparison.OrdinalIgnoreCase)))
                        ValheimMMO.UI.Toast.Show(r.Name + " sent you a friend request (Friends window).");
        }

        static void RPC_Note(long sender, string name, bool online)
        {
            // With notices off the line is still kept in the log.
            string line = online ? name + " has come online." : name + " has gone offline.";
            if (!NoticesOn) { Log.Add(line); return; }
            Show(line);
        }

        // The party can be opened from the friend's name only when we are in
        // a group (or none yet) as its leader and there is room.
        public static bool CanInviteToGroup(string name)
        {
            return CanInviteToGroup(name, null);
        }

        // Pass the row's realm to invite someone on another realm. No realm:
        // on this one, where they must be online.
        public static bool CanInviteToGroup(string name, string realm)
        {
            Player p = Player.m_localPlayer;
            // Checks in order: a player exists, the name is not our own, they are not already in
            // the party, we lead or have no party yet, and the party is below MaxSize.
            if (p == null || string.IsNullOrEmpty(name) || string.Equals(p.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase)) return false;
            if (ValheimMMO.Party.PartyManager.Find(name) != null) return false;
            if (ValheimMMO.Party.PartyManager.InParty && !ValheimMMO.Party.PartyManager.IsLeader) return false;
            if (ValheimMMO.Party.PartyManager.Members.Count >= ValheimMMO.Party.PartyManager.MaxSize) return false;
            // With a realm given, the online check is skipped, since that player is not in this
            // realm's online list.
            return !string.IsNullOrEmpty(realm) || System.Linq.Enumerable.Any(ValheimMMO.Party.PartyManager.OnlinePlayers(), online => string.Equals(online.Key, name, StringComparison.OrdinalIgnoreCase));
        }

        public static void InviteToGroup(string name)
        {
            InviteToGroup(name, null);
        }

        public static void InviteToGroup(string name, string realm)
        {
            // A cross-realm target goes out as "name@realm", e.g. "Ann@North"; any non-empty error
            // from Invite is shown as a toast.
            string err = ValheimMMO.Party.PartyManager.Invite(string.IsNullOrEmpty(realm) ? name : name + "@" + realm);
            if (!string.IsNullOrEmpty(err)) ValheimMMO.UI.Toast.Show(err);
        }

        public static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("friend", "<name> [note] - send a friend request (they accept to become friends)", args =>
            {
                if (args.Length < 2) { Show("Usage: friend <name> [note]"); return; }
                // "friend Ann good healer" sends the note "good healer"; everything after the name
                // is joined with single spaces.
                string note = args.Length > 2 ? string.Join(" ", args.Args.Skip(2).ToArray()) : null;
                Add(args[1], note);
            });
            new Terminal.ConsoleCommand("faccept", "<name> - accept a friend request", args =>
            { if (args.Length < 2) Show("Usage: faccept <name>"); else Accept(args[1]); });
            new Terminal.ConsoleCommand("fdecline", "<name> - decline a friend request", args =>
            { if (args.Length < 2) Show("Usage: fdecline <name>"); else Decline(args[1]); });
            new Terminal.ConsoleCommand("fcancel", "<name> - take back a friend request you sent", args =>
            { if (args.Length < 2) Show("Usage: fcancel <name>"); else Cancel(args[1]); });
            new Terminal.ConsoleCommand("unfriend", "<name> - remove a character from your friends list", args =>
            { if (args.Length < 2) Show("Usage: unfriend <name>"); else Remove(args[1]); });
            new Terminal.ConsoleCommand("fnote", "<name> [note] - set (or clear) the note on a friend", args =>
            { if (args.Length < 2) Show("Usage: fnote <name> [note]"); else Request("note", args[1] + "|" + (args.Length > 2 ? string.Join(" ", args.Args.Skip(2).ToArray()) : "")); });
            new Terminal.ConsoleCommand("friends", "- open your friends list", args =>
            { ValheimMMO.UI.FriendsPanel.Open(); });
        }
    }
}
