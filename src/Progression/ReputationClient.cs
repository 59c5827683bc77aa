/*
 * Keeps the client's copy of the player's camp points, fed over routed RPCs, and shows changes in
 * chat and toasts. Tick must run repeatedly: it registers the three incoming handlers on each new
 * ZRoutedRpc instance, and it asks for the full state once per local player. RPC_State replaces
 * the whole View, while RPC_Gain updates one camp's total; both bump Version. The read helpers
 * turn the stored points into standings through Reputation, reading 0 points when no state has
 * arrived.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Newtonsoft.Json;
using ValheimMMO.Currency;
using ValheimMMO.Quests;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.UI;
using UnityEngine;

namespace ValheimMMO.Progression
{
    public static class ReputationClient
    {
        public const string Color = "#7fd0a8";
        public const string ReqRpc = "ValheimMMO_RepReq";       // routed to the server
        public const string StateRpc = "ValheimMMO_RepState";   // routed back
        public const string GainRpc = "ValheimMMO_RepGain";     // standing changed
        public const string MsgRpc = "ValheimMMO_RepMsg";       // server line -> chat

        public static readonly List<string> Log = new List<string>();

        public class View
        {
            public Dictionary<string, int> Points = new Dictionary<string, int>();
            public List<string> Rewarded = new List<string>();
        }
        /// <summary>
        /// Null until the server answers, and null again after an unreadable reply or when the RPC
        /// instance goes away.
        /// </summary>
        public static View State { get; private set; }
        /// <summary>
        /// Bumped on every state reply or gain, so readers can tell when the view has changed.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>
        /// The instance the handlers are registered on; a different instance gets them registered
        /// again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        public static void Tick()
        {
            // With no RPC instance, the state and the hello are cleared, so the next instance
            // starts fresh.
            if (ZRoutedRpc.instance == null) { _registeredOn = null; State = null; _helloFor = null; return; }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>(StateRpc, RPC_State);
                _registeredOn.Register<string, int, int>(GainRpc, RPC_Gain);
                _registeredOn.Register<string>(MsgRpc, (sender, text) => ClientChat.Show(Log, Color, text));
            }
            Player p = Player.m_localPlayer;
            // The state request goes out once per local player object, and again whenever that
            // object changes.
            if (p != null && _helloFor != p) { _helloFor = p; Request("state", ""); }
        }
        private static Player _helloFor;

        public static void Request(string op, string arg)
        {
            if (ZRoutedRpc.instance == null) return;
            // A null op or arg is sent as an empty string.
            ZRoutedRpc.instance.InvokeRoutedRPC(ReqRpc, op ?? "", arg ?? "");
        }

        // ---- the world's face of it ----
        public static int Points(string faction)
        {
            int p;
            // Names go through Canon, so "capital" reads the starter camp's points.
            return State != null && faction != null && State.Points.TryGetValue(Reputation.Canon(faction), out p) ? p : 0;
        }
        public static Reputation.Standing StandingWith(string faction) { return Reputation.StandingOf(Points(faction)); }
        /// <summary>
        /// Without any state this returns false, whatever standing 0 points would map to.
        /// </summary>
        public static bool Refuses(string faction) { return State != null && Reputation.Refuses(StandingWith(faction)); }
        // Why one ware is out of reach by standing (null = yours to buy)
        public static string WareClosed(string faction, string prefab)
        {
            Reputation.Gate g = Reputation.GateFor(faction, prefab);
            // Returns null when the ware has no gate or when the current standing meets the gate.
            return g != null && StandingWith(faction) < g.MinStanding
                ? "Needs " + g.MinStanding + " with " + (Reputation.Get(faction)?.Name ?? faction) : null;
        }

        // Asks the server for a turned-in quest's reputation
        public static void OnQuestTurnedIn(QuestDef q)
        {
            // No request is sent for a quest with no camp or a value of 0.
            if (q == null || Reputation.FactionOf(q) == null || Reputation.QuestValue(q) == 0) return;
            Request("quest", q.id);
            // Keep the character save current
            if (CharacterClient.Active) CharacterClient.SaveNow();
        }

        // ---- the gain ----
        private static void RPC_State(long sender, string json)
        {
            // An empty or unreadable reply clears the state, and Version still changes.
            try { State = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<View>(json); }
            catch (Exception) { State = null; }
            Version++;
        }
        private static void RPC_Gain(long sender, string faction, int amount, int total)
        {
            Reputation.Faction f = Reputation.Get(faction);
            if (f == null || amount == 0) return;
            // Read before the total is overwritten, so a change of standing can be detected.
            Reputation.Standing before = StandingWith(faction);
            if (State == null) State = new View();
            State.Points[faction] = total;
            Version++;
            ClientChat.Show(Log, Color, (amount > 0 ? "+" : "") + amount + " reputation with " + f.Name + ".");
            Reputation.Standing after = Reputation.StandingOf(total);
            // A plain gain gets a toast only when the standing holds and the amount is at least
            // Scaled(75), which is 150 at the default scale. A change of standing gets its own
            // toast below.
            if (after == before && Mathf.Abs(amount) >= Reputation.Scaled(75))
                Toast.Show((amount > 0 ? "+" : "") + amount + " reputation with " + f.Name,
                    amount > 0 ? Theme.Good : Theme.Bad, 3f);
            if (after < before)
            {
                string drop = "You are now " + Reputation.Name(after) + " with " + f.Name + ".";
                Toast.Show(drop, Theme.Bad, 5f);
                ClientChat.Show(Log, Color, drop + (Reputation.Refuses(after) ? " Its people will not deal with you." : ""));
            }
            else if (after > before)
            {
                string up = "You are now " + Reputation.Name(after) + " with " + f.Name + ".";
                Toast.Show(up, Theme.GoldBright, 5f);
                string r = Reputation.RewardText(f, after);
                // The reward text gets a capital first letter and a full stop, while an empty text
                // adds nothing.
                ClientChat.Show(Log, Color, up + (r.Length > 0 ? " " + char.ToUpperInvariant(r[0]) + r.Substring(1) + "." : ""));
            }
        }

        public static string Badge(string faction)
        {
            Reputation.Faction f = Reputation.Get(faction);
            if (f == null) return "";
            Reputation.Standing s = StandingWith(faction);
            // Shows the standing in its own colour, then the camp name in a fixed muted tint.
            return Theme.Tint(Reputation.Name(s), Reputation.ColorOf(s)) + Theme.Tint(" with " + f.Name, "#ada18c");
        }
    }
}
