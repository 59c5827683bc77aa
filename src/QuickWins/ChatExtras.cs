/*
 * Provides the /roll, /played and /keys console commands. The /roll and /played commands only send
 * a routed request carrying one string. The server answers through ChatServer.Tell once Tick has
 * registered the handlers on the current ZRoutedRpc instance. Roll checks the maximum, applies a
 * two-second cooldown per name and draws the number. It also keeps the last 40 results in Log and
 * collects who hears the roll: the roller, online party members, and online players within
 * RollRadius. PlayedText turns a character record's stored seconds into days, hours and minutes,
 * while /keys just opens the keybind panel locally.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimMMO.QuickWins
{
    /// <summary>
    /// Chat commands /roll, /played and /keys.
    ///
    /// The server registers the /roll and /played requests and does the work;
    /// the client only asks.
    /// </summary>
    public static class ChatExtras
    {
        /// <summary>
        /// Routed RPC names. Request on the client and Register on the server must use the same
        /// strings.
        /// </summary>
        public const string RollRpc = "ValheimMMO_Roll";
        public const string PlayedRpc = "ValheimMMO_Played";

        public static ConfigEntry<float>? RollRadius;
        public static ConfigEntry<bool>? RollEnabled;
        public static ConfigEntry<bool>? PlayedEnabled;

        public static void Bind(ConfigFile config)
        {
            RollEnabled = ValheimMMO.Core.ServerConfig.Bind(config, "Chat", "RollEnabled", true, "The /roll command works");
            PlayedEnabled = ValheimMMO.Core.ServerConfig.Bind(config, "Chat", "PlayedEnabled", true, "The /played command works");
            RollRadius = ValheimMMO.Core.ServerConfig.Bind(config, "Chat", "RollRadius", 40f,
                "How far (metres) a /roll is heard besides the roller's party");
        }

        public static void Tick()
        {
            // With no RPC instance, the remembered one is dropped, so registration happens again
            // once a new instance appears.
            if (ZRoutedRpc.instance == null) { _registeredOn = null; return; }
            // Handlers are registered once per instance; a replaced instance gets fresh handlers.
            if (ReferenceEquals(_registeredOn, ZRoutedRpc.instance)) return;
            _registeredOn = ZRoutedRpc.instance;
            // Handlers exist only where ZNet reports a server. Elsewhere the instance is just
            // remembered.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                _registeredOn.Register<string>(RollRpc, RPC_Roll);
                _registeredOn.Register<string>(PlayedRpc, RPC_Played);
            }
        }
        static ZRoutedRpc? _registeredOn;

        // ---- Commands -----------------------------------------------------

        public static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("roll", "[max] - roll a random number from 1 to max (100) for your party and the players near you",
                args =>
                {
                    // args[1] is the first word after the command. It is sent as text, and the
                    // server validates it.
                    var max = args.Length > 1 ? args[1] : "";
                    if (!Request(RollRpc, max))
                        Social.ChatClient.Notice("You are not connected.");
                });
            new Terminal.ConsoleCommand("keys", "- open the keybinds (also Esc > Settings > ValheimMMO > Keybinds)",
                args => UI.SettingsPanel.OpenKeybinds());
            new Terminal.ConsoleCommand("played", "- how long you have played this character",
                args =>
                {
                    if (!Request(PlayedRpc, ""))
                        Social.ChatClient.Notice("You are not connected.");
                });
        }

        /// <summary>Ask the server to do it.</summary>
        public static bool Request(string rpc, string arg)
        {
            // Returns false only when there is no RPC instance, which the commands report as not
            // connected. A null arg is sent as an empty string.
            if (ZRoutedRpc.instance == null) return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(rpc, arg ?? "");
            return true;
        }

        /// <summary>
        /// Holds the last roll time per name, matched without regard to case. Past 2000 entries it
        /// is wiped, which also resets every cooldown.
        /// </summary>
        static readonly Dictionary<string, float> LastRoll = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
        static readonly System.Random Rng = new System.Random(System.Environment.TickCount ^ 24301);
        /// <summary>
        /// Holds the latest roll lines, capped at 40 by dropping the oldest.
        /// </summary>
        public static readonly System.Collections.Generic.List<string> Log = new System.Collections.Generic.List<string>();

        static void RPC_Roll(long sender, string arg)
        {
            var me = Social.ServerPlayers.NameOf(sender);
            // Senders with no known name are ignored without a reply.
            if (string.IsNullOrEmpty(me)) return;
            if (RollEnabled != null && !RollEnabled.Value)
            {
                Social.ChatServer.Tell(me, "/roll is switched off on this realm.");
                return;
            }
            List<string> to;
            var text = Roll(me, arg, UnityEngine.Time.realtimeSinceStartup, out to);
            // A null result means Roll has already told the roller why.
            if (text == null) return;
            foreach (var name in to)
                Social.ChatServer.Tell(name, text);
        }

        /// <summary>
        /// The roll itself: validate, rate-limit, roll and decide who hears it.
        /// </summary>
        public static string? Roll(string me, string arg, float now, out List<string> to)
        {
            to = new List<string>();
            int max = 100;
            if (!string.IsNullOrEmpty(arg))
            {
                // An empty arg keeps 100. Input such as abc, 1 or 2000000 gets the usage line, and
                // Trim lets padded numbers through.
                if (!int.TryParse(arg.Trim(), out max) || max < 2 || max > 1000000)
                {
                    Social.ChatServer.Tell(me, "Usage: /roll [max]  (2 to 1000000, 100 by default)");
                    return null;
                }
            }
            // A refused roll does not update the time. With a roll at 10.0 seconds, a second at
            // 11.5 is refused, and one at 12.1 succeeds.
            if (LastRoll.TryGetValue(me, out var last) && now - last < 2f)
            {
                Social.ChatServer.Tell(me, "You rolled just now. Wait a moment.");
                return null;
            }
            LastRoll[me] = now;
            if (LastRoll.Count > 2000) LastRoll.Clear();

            // The upper bound of Next is exclusive, so a max of 6 gives 1 to 6.
            int roll = Rng.Next(1, max + 1);
            var text = me + " rolls " + roll + " (1-" + max + ").";
            Log.Add(text);
            if (Log.Count > 40) Log.RemoveAt(0);

            // Everyone in the party, and everyone who can hear the roller.
            var online = Social.ServerPlayers.OnlineNames();
            var names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { me };
            // Roster names count only when the player is online and SameParty confirms them.
            foreach (var name in Territory.PartyRegistry.RosterOf(me))
                if (online.Contains(name) && Territory.PartyRegistry.SameParty(me, name))
                    names.Add(name);
            var pos = PositionOf(me);
            // The radius is clamped to 0 to 200 metres and compared squared: at 40, a player 39 m
            // away hears the roll, but one 41 m away does not.
            float radius = UnityEngine.Mathf.Clamp(RollRadius?.Value ?? 40f, 0f, 200f);
            // A zero position means unknown. A roller without a position is heard only by their
            // party, and listeners at zero are skipped.
            if (pos != UnityEngine.Vector3.zero)
                foreach (var name in online)
                {
                    var p = PositionOf(name);
                    if (p != UnityEngine.Vector3.zero && (p - pos).sqrMagnitude <= radius * radius)
                        names.Add(name);
                }
            to.AddRange(names);
            return text;
        }

        /// <summary>Where a player is. ZERO when it is not known.</summary>
        static UnityEngine.Vector3 PositionOf(string name)
        {
            var peer = Social.ServerPlayers.PeerOf(name);
            if (peer == 0L) return UnityEngine.Vector3.zero;
            // When the name maps to this host's own peer, the local player's transform is used.
            // Other peers report m_refPos.
            if (peer == ZNet.GetUID())
                return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : UnityEngine.Vector3.zero;
            return ZNet.instance.GetPeer(peer)?.m_refPos ?? UnityEngine.Vector3.zero;
        }

        static void RPC_Played(long sender, string arg)
        {
            var me = Social.ServerPlayers.NameOf(sender);
            if (string.IsNullOrEmpty(me)) return;
            if (PlayedEnabled != null && !PlayedEnabled.Value)
            {
                Social.ChatServer.Tell(me, "/played is switched off on this realm.");
                return;
            }
            Social.ChatServer.Tell(me, PlayedText(me));
        }

        public static string PlayedText(string me)
        {
            var rec = Server.CharacterServer.ByName(me);
            if (rec == null) return "This realm does not keep play time.";
            // Negative totals clamp to 0. For example, 90061 seconds gives 1 d 1 h 1 min, and
            // under an hour only minutes show.
            long seconds = System.Math.Max(0, rec.PlayedSeconds);
            long d = seconds / 86400, h = seconds % 86400 / 3600, m = seconds % 3600 / 60;
            var span = d > 0 ? d + " d " + h + " h " + m + " min" : h > 0 ? h + " h " + m + " min" : m + " min";
            return "Time played on " + rec.Name + ": " + span + " (level " + rec.Level + ").";
        }
    }
}
