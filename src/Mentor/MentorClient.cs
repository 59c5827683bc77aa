/*
 * Keeps this client's copy of the mentor state and sends mentor requests to the server as routed
 * RPCs. Tick must run repeatedly. It registers the four incoming handlers once per ZRoutedRpc
 * instance, clears all cached data while no instance exists, and asks for state once per local
 * player object. Incoming handlers drop anything not sent by the server, then replace State or the
 * mentor name set, or show chat and toast lines. Each outgoing call goes through Request as an op
 * word plus one string argument.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Party;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.UI;

namespace ValheimMMO.Mentor
{
    /// <summary>Client side of the mentor system.</summary>
    public static class MentorClient
    {
        /// <summary>
        /// Stays null until the server sends state. RPC_State replaces it whole, and it is reset to
        /// null when routed RPC goes away or the JSON fails to parse.
        /// </summary>
        public static MentorServer.View State { get; private set; }
        /// <summary>
        /// Increments on every accepted state, list or gain message, including a state that failed
        /// to parse, so readers can compare it to spot changes.
        /// </summary>
        public static int Version { get; private set; }
        public static readonly List<string> Log = new List<string>();
        /// <summary>
        /// Keeps only the 30 most recent gain lines; RPC_Gain removes the oldest first.
        /// </summary>
        public static readonly List<string> Toasts = new List<string>();

        public const string Color = "#e8c070";
        public const string MarkTag = "Mentor";

        /// <summary>Names the server reports as mentors, for the party list.</summary>
        private static readonly HashSet<string> Mentors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Handlers are bound to one ZRoutedRpc object, so a new instance gets them registered
        /// again while the same instance is never registered twice.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// A different local player object triggers a fresh state request.
        /// </summary>
        private static Player _helloFor;

        public static bool Enabled => MentorServer.On;
        public static bool Mentoring => Enabled && State != null && State.Mentoring;
        public static int Marks => State?.Marks ?? 0;

        public static void Tick()
        {
            // Without routed RPC, all server-derived data is dropped so stale mentors and marks
            // are not shown.
            if (ZRoutedRpc.instance == null)
            {
                _registeredOn = null;
                State = null;
                _helloFor = null;
                Mentors.Clear();
                return;
            }
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>("ValheimMMO_MentorState", RPC_State);
                _registeredOn.Register<string>("ValheimMMO_MentorList", RPC_List);
                _registeredOn.Register<string>("ValheimMMO_MentorGain", RPC_Gain);
                _registeredOn.Register<string>("ValheimMMO_MentorMsg", RPC_Msg);
            }
            MentorVendorDialog.Tick();

            var p = Player.m_localPlayer;
            // _helloFor is set even when the mentor system is off, so that player object gets no
            // later state request from here.
            if (p != null && !ReferenceEquals(_helloFor, p))
            {
                _helloFor = p;
                if (Enabled) Request("state", "");
            }
        }

        public static void Request(string op, string arg)
        {
            if (ZRoutedRpc.instance == null) return;
            // Null arguments become empty strings. The op word picks the server action: "state",
            // "on", "off", "quest" or "buy".
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_MentorReq", op ?? "", arg ?? "");
        }

        /// <summary>Is this party member currently marked as a mentor?</summary>
        public static bool IsMentor(string name)
            => Enabled && name != null && Mentors.Contains(name);

        /// <summary>Tag appended to a party member's display name, tinted so it is plainly a mentor.</summary>
        public static string Tag(string name)
            => IsMentor(name) ? "  " + Theme.Tint("Mentor", Color) : "";

        /// <summary>True when the party friend is far enough below the local player's level to be mentored.</summary>
        public static bool CanMentor(int friendLevel, string friendName)
        {
            var p = Player.m_localPlayer;
            if (!Enabled || p == null || string.IsNullOrEmpty(friendName)) return false;
            var mine = ValheimMMO.Core.ProgressionData.Get(p).Level;
            // A positive gap sent by the server wins over the local default. Example with gap 5:
            // at level 20, a friend at 14 gives 6 ≥ 5, so true; a friend at 16 gives 4, so false.
            // A friend level of 0 or below is always refused.
            int gap = State != null && State.MinGap > 0 ? State.MinGap : MentorServer.MinGap;
            return friendLevel > 0 && mine - friendLevel >= gap;
        }

        public static void Start(string friend) => Request("on", friend);
        public static void Stop() => Request("off", "");

        /// <summary>Sent to the server when one of the player's quests turns in, so it can credit an
        /// active mentor in the party.</summary>
        public static void OnQuestTurnedIn(ValheimMMO.Quests.QuestDef q)
        {
            // The request is sent only while in a party; the server decides whether any mentor is
            // credited.
            if (q == null || !Enabled || !PartyManager.InParty) return;
            Request("quest", q.id);

            if (ValheimMMO.Server.CharacterClient.Active)
                ValheimMMO.Server.CharacterClient.SaveNow();
        }

        public static void Buy(string wareId) => Request("buy", wareId);

        private static bool FromServer(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null) return false;
            // On the hosting process only its own server side is accepted. On a client, only the
            // server peer's uid is accepted and everything else is dropped.
            if (net.IsServer()) return sender == ZNet.GetUID();
            // With no server peer yet, every message is rejected.
            ZNetPeer server = net.GetServerPeer();
            return server != null && sender == server.m_uid;
        }

        private static void RPC_State(long sender, string json)
        {
            if (!FromServer(sender)) return;
            // An empty or malformed payload both leave State null, and Version still advances.
            try { State = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<MentorServer.View>(json); }
            catch (Exception) { State = null; }
            Version++;
        }

        private static void RPC_List(long sender, string names)
        {
            if (!FromServer(sender)) return;
            // The list replaces the old one instead of merging. Names are comma separated, empty
            // entries are skipped, and lookups ignore case.
            Mentors.Clear();
            if (!string.IsNullOrEmpty(names))
                foreach (string n in names.Split(','))
                    if (n.Length > 0) Mentors.Add(n);
            Version++;
        }

        private static void RPC_Msg(long sender, string text)
        {
            if (!FromServer(sender)) return;
            if (string.IsNullOrEmpty(text)) return;
            ClientChat.Show(Log, Color, text);
            Toast.Show(text, Theme.GoldBright, 4f);
        }

        /// <summary>
        /// Payload of one award: marks earned now, the total held afterwards, a fraction of a level
        /// as XP, and the name of the helped player.
        /// </summary>
        public class Gain
        {
            public int Marks;
            public int Total;
            public float XpLevels;
            public string For = "";
        }

        private static void RPC_Gain(long sender, string json)
        {
            if (!FromServer(sender)) return;
            var self = Player.m_localPlayer;
            if (self == null) return;

            Gain g;
            try { g = JsonConvert.DeserializeObject<Gain>(json); }
            catch (Exception) { return; }
            // A gain of zero or fewer marks is ignored entirely, with no XP and no message.
            if (g == null || g.Marks <= 0) return;

            // Creates a minimal state so the mark total can be shown before any full state
            // arrives.
            if (State == null) State = new MentorServer.View { Enabled = true };
            State.Marks = g.Total;
            Version++;

            // A share of the next level, awarded on this client.
            long shared = (long)Mathf.Round(Mathf.Clamp01(g.XpLevels) * XpSystem.XpToNextRaw(ValheimMMO.Core.ProgressionData.Get(self).Level));
            if (shared > 0) XpSystem.AddXp(self, shared, XpSource.Quest);

            string line = $"Mentor's Mark +{g.Marks}";
            Toasts.Add(line);
            if (Toasts.Count > 30) Toasts.RemoveAt(0);
            Toast.Show(line, Theme.GoldBright, 4f);
            ClientChat.Show(Log, Color, line + $" for helping {g.For}" + (shared > 0 ? $" (+{shared} XP)" : "") + $". You hold {g.Total}.");
        }
    }
}
