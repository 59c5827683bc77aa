/*
 * Keeps a client-side copy of the player's guild and turns server pushes and console commands into
 * chat lines and requests. Tick must run repeatedly. It registers the RPC handlers once per
 * ZRoutedRpc instance, asks for the roster when a new local player appears, and reports level and
 * class changes at most every five seconds while in a guild. RPC_State, RPC_Looks and RPC_Invite
 * replace cached values and bump version counters, and Show writes to a capped log and the Valheim
 * chat. All console commands end in Request, which checks feature switches before invoking the
 * routed RPC.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Social;

namespace ValheimMMO.Guilds
{
    /// <summary>
    /// The player's guild on the client: a cached guild view plus the player interface.
    /// The server owns the data; this owns the name board tint, the guild chat colour,
    /// invites, and the console commands.
    /// </summary>
    public static class GuildClient
    {
        // An officer-green so guild lines read as guild in the Valheim chat.
        public const string GuildColor = "#40ff40";
        /// <summary>
        /// RPC_Invite opens this window, and HasInvite compares Time.time with the resulting
        /// _inviteExpires.
        /// </summary>
        private const float InviteSeconds = 120f;
        private static float _inviteExpires;

        /// <summary>
        /// Null means no guild. RPC_State replaces the whole object on each push and never edits it
        /// in place.
        /// </summary>
        public static GuildView State { get; private set; }
        public static string InviteFrom { get; private set; }
        public static string InviteGuild { get; private set; }
        public static bool InGuild { get { return State != null; } }
        /// <summary>
        /// Accept and Decline clear InviteFrom, which ends HasInvite at once; InviteGuild keeps its
        /// last value.
        /// </summary>
        public static bool HasInvite { get { return InviteFrom != null && Time.time < _inviteExpires; } }
        /// <summary>
        /// A caller can compare this with a value it kept to detect that new state has arrived.
        /// </summary>
        public static int Version { get; private set; }   // bumps on every push
        public static int LooksVersion { get; private set; }   // bumps when the name board colours and levels change
        /// <summary>guild name -> [colour index, guild level], pushed by the server. Names are tinted by it,
        /// so a guild's colour shows on its members' names.</summary>
        public static Dictionary<string, int[]> Looks { get; private set; } = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Show caps this at 100 lines and drops the oldest first.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// Without a guild, chat lines use the fixed GuildColor rather than a guild's chosen
        /// colour.
        /// </summary>
        public static string ColourHex { get { return State == null ? GuildColor : GuildPerks.HexOf(State.Colour); } }

        /// <summary>The hex colour of a guild's name and its level: our own guild from its state, others from
        /// the pushed looks; unknown guilds fall back to a stable default colour.</summary>
        public static string ColourOfGuild(string guild, out int level)
        {
            // Every path that finds no level leaves it at 1.
            level = 1;
            if (string.IsNullOrEmpty(guild)) return GuildPerks.HexOf(0);
            // The player's own guild is read from State, even if Looks also holds an entry for it.
            if (State != null && string.Equals(State.Name, guild, StringComparison.OrdinalIgnoreCase))
            { level = State.Level; return GuildPerks.HexOf(State.Colour); }
            int[] l;
            // An entry with fewer than two numbers is ignored and falls through to the default
            // colour.
            if (Looks.TryGetValue(guild, out l) && l.Length >= 2) { level = l[1]; return GuildPerks.HexOf(l[0]); }
            // This default depends only on the guild name, so the same unknown guild always gets
            // the same tint.
            return GuildPerks.HexOf(GuildPerks.DefaultColour(guild));
        }

        public static bool IsGuildmate(string name)
        {
            // The lookup is case-insensitive and always false while the player is outside a guild.
            if (State == null || string.IsNullOrEmpty(name)) return false;
            foreach (var m in State.Members)
                if (string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// This gives write access to Chat's private m_hideTimer, which Show resets.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Chat, float> HideTimer
            = AccessTools.FieldRefAccess<Chat, float>("m_hideTimer");

        /// <summary>
        /// Remembers which RPC instance holds the handlers, so a new instance after reconnecting
        /// gets them registered again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        private static Player _helloFor;       // the player we introduced ourselves as
        private static string _reported;       // "level|class" last sent, to send only on change
        private static float _nextReport;

        public static void Tick()
        {
            // Without an RPC instance, the guild, invite and hello state are cleared so the next
            // connection starts fresh; Looks is kept.
            if (ZRoutedRpc.instance == null) { _registeredOn = null; State = null; InviteFrom = null; _helloFor = null; return; }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>("ValheimMMO_GuildState", RPC_State);
                _registeredOn.Register<string, string>("ValheimMMO_GuildInvite", RPC_Invite);
                _registeredOn.Register<string>("ValheimMMO_GuildLooks", RPC_Looks);
                // Guild chat and server messages both go through Show, so they are logged and
                // tinted.
                _registeredOn.Register<string, string>("ValheimMMO_GuildChat", (sender, name, text) => Show("[Guild] " + name + ": " + text));
                _registeredOn.Register<string>("ValheimMMO_GuildMsg", (sender, text) => Show("[Guild] " + text));
            }
            var local = Player.m_localPlayer;
            if (local == null) return;
            if (_helloFor != local)   // first tick with a character: ask for our guild
            { _helloFor = local; _reported = null; Request("roster"); }
            if (State != null && Time.time >= _nextReport)   // a level-up or a respec is reported to the server
            {
                // Throttles the check to once every five seconds.
                _nextReport = Time.time + 5f;
                var pd = ProgressionData.Get(local);
                // For example, level 12 with class id "x" gives "12|x". Only a signature that
                // differs from the last one sent triggers "me".
                string sig = pd.Level + "|" + pd.ClassId;
                if (sig != _reported) { _reported = sig; Request("me", sig); }
            }
        }

        /// <summary>Asks the server to do a guild thing. Fire-and-forget; the answer comes back as state.</summary>
        public static void Request(string op, string arg = "")
        {
            if (ZRoutedRpc.instance == null) return;
            // the gate is the server's too, but checked here the pleas are not even sent
            if (op != "roster" && op != "me" && !FeatureSwitches.Guilds) return;
            // Any op starting with "hall" also needs the GuildHalls switch.
            if (op.StartsWith("hall", StringComparison.Ordinal) && !FeatureSwitches.GuildHalls) return;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_GuildReq", op, arg ?? "");
        }

        private static void RPC_State(long sender, string json)
        {
            var was = State;
            // An empty payload means the player is no longer in a guild.
            State = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<GuildView>(json);
            Version++;
            // The message of the day shows only when moving from no guild into one, not on every
            // update.
            if (State != null && was == null && !string.IsNullOrEmpty(State.Motd))
                Show("[Guild] Message of the day: " + State.Motd);
            if (State != null) _reported = null;   // resend our level and class on the next report
        }

        private static void RPC_Looks(long sender, string json)
        {
            try
            {
                var d = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<Dictionary<string, int[]>>(json);
                // The table is rebuilt with a case-insensitive comparer so lookups in
                // ColourOfGuild ignore case. An empty payload clears every entry.
                Looks = d != null ? new Dictionary<string, int[]>(d, StringComparer.OrdinalIgnoreCase) : new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
                LooksVersion++;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Guild looks: " + e.Message); }
        }

        private static void RPC_Invite(long sender, string from, string guild)
        {
            // A new invite overwrites any pending one and restarts the 120-second window.
            InviteFrom = from; InviteGuild = guild; _inviteExpires = Time.time + InviteSeconds;
            Show("[Guild] " + from + " invites you to join <" + guild + ">. Type  gaccept  or  gdecline.");
        }

        /// <summary>
        /// The invite is cleared locally right away, without waiting for the server's answer.
        /// </summary>
        public static void Accept() { Request("accept"); InviteFrom = null; }
        public static void Decline() { Request("decline"); InviteFrom = null; }

        public static void Show(string line)
        {
            Log.Add(line);
            if (Log.Count > 100) Log.RemoveAt(0);
            // Without a chat window, the line is still kept in Log.
            var chat = Chat.instance; if (chat == null) return;
            chat.AddString("<color=" + ColourHex + ">" + line + "</color>");
            // A zero hide timer makes the chat window treat the new line as just shown.
            HideTimer(chat) = 0f;   // keep it on screen a while
        }

        private static void RankCommand(Terminal.ConsoleEventArgs args)
        {
            // args[0] is the command name, so the sub-command is args[1], lower-cased and
            // defaulting to "list".
            string op = args.Length >= 2 ? args[1].ToLowerInvariant() : "list";
            // Everything after the sub-command is joined with spaces. Only "add" uses this joined
            // text.
            string arg = args.Length >= 3 ? string.Join(" ", args.Args, 2, args.Args.Length - 2) : "";
            // Any sub-command used outside a guild ends here with the not-in-a-guild message.
            if (op == "list" || State == null)
            {
                if (State == null) { Show("You are not in a guild."); return; }
                // A rank with no matching RankPerms entry is listed without its rights.
                for (int i = 0; i < State.Ranks.Length; i++)
                    Show(i + ": " + State.Ranks[i] + (i < State.RankPerms.Length ? " (" + RightsText(State.RankPerms[i]) + ")" : ""));
                return;
            }
            string num = args.Length >= 3 ? args[2] : "";
            switch (op)
            {
                case "add":    Request("rankadd", arg); return;
                // For example, "grank rename 2 Shield Wall" sends "2|Shield Wall".
                case "rename": Request("rankname", num + "|" + (args.Length >= 4 ? string.Join(" ", args.Args, 3, args.Args.Length - 3) : "")); return;
                case "remove": Request("rankdel", num); return;
                // The direction travels as the op text itself, for example "3|up".
                case "up": case "down": Request("rankmove", num + "|" + op); return;
                case "rights":
                    // the rest of the line names the rights
                    int mask = 0;
                    for (int i = 3; i < args.Length; i++)
                    {
                        GuildPerm p;
                        // Names match case-insensitively. Unknown names, None and All are skipped,
                        // and each remaining right sets its bit.
                        if (Enum.TryParse<GuildPerm>(args[i], true, out p) && p != GuildPerm.None && p != GuildPerm.All) mask |= (int)p;
                    }
                    // If no valid right is named, mask 0 is sent.
                    Request("rankperm", num + "|" + mask.ToString());
                    return;
                // The usage text lists every GuildPerm name, including None and All, which the
                // parser above skips.
                default: Show("Usage: grank list | add <name> | rename <number> <name> | remove <number> | up <number> | down <number> | rights <number> [" + String.Join(" ", Enum.GetNames(typeof(GuildPerm))) + "]"); return;
            }
        }

        public static string RightsText(int mask)
        {
            // Only a mask exactly equal to All reads as "everything"; any other mask is spelled
            // out bit by bit.
            if (mask == (int)GuildPerm.All) return "everything";
            var parts = new List<string>();
            foreach (GuildPerm p in Enum.GetValues(typeof(GuildPerm)))
                if (p != GuildPerm.None && p != GuildPerm.All && (mask & (int)p) != 0) parts.Add(p.ToString());
            return parts.Count == 0 ? "no rights" : String.Join(", ", parts.ToArray());
        }

        public static void RegisterCommands()
        {
            // Builds a console command that sends its whole argument text as one request argument.
            // When needsArg is set, an empty argument shows usage instead.
            Action<string, string, string, bool> cmd = (name, help, op, needsArg) =>
                new Terminal.ConsoleCommand(name, help, args =>
                {
                    string rest = args.Length >= 2 ? args.ArgsAll : "";
                    // The usage hint is the first word of the help, for example "gcreate <name>".
                    if (needsArg && rest.Length == 0) { Show("Usage: " + name + " " + help.Split(' ')[0]); return; }
                    Request(op, rest);
                }, isSecret: false, onlyServer: false, isCheat: false);
            cmd("gcreate", "<name> - found a guild", "create", true);
            cmd("ginvite", "<player> - invite a player to your guild (officers)", "invite", true);
            cmd("galts", "[names] - add your other characters to your guild (officers)", "addalts", false);
            cmd("gkick", "<player> - remove a member (officers)", "kick", true);
            // This is an alias that sends the same "kick" op as gkick.
            cmd("gremove", "<player> - remove a member (officers)", "kick", true);
            cmd("gpromote", "<player> - promote a member one rank (officers)", "promote", true);
            cmd("gdemote", "<player> - demote a member one rank (officers)", "demote", true);
            cmd("gleader", "<player> - make a member Guild Master", "leader", true);
            cmd("grecruit", "<pitch | off> - say your guild is recruiting (or stop): it shows in the Discord guild hall (officers)", "recruit", true);
            cmd("gapps", "- list the applications to your guild (officers)", "applications", false);
            cmd("gapprove", "<player> - accept an application: they join your guild (officers)", "approve", true);
            cmd("gdeny", "<player> - decline an application (officers)", "deny", true);
            cmd("gmotd", "<text> - set the message of the day (officers)", "motd", false);
            cmd("gquit", "- leave your guild", "leave", false);
            cmd("gdisband", "- disband your guild (Guild Master)", "disband", false);
            cmd("gnote", "<player> | <text> - the public note beside a member's name (needs the right)", "note", true);
            cmd("gonote", "<player> | <text> - the officer note on a member (needs the right)", "onote", true);
            // grank has sub-commands of its own, so RankCommand parses it instead of the shared
            // helper.
            new Terminal.ConsoleCommand("grank", "list | add <name> | rename <number> <name> | remove <number> | up <number> | down <number> | rights <number> [right ...] - the guild's ranks (Guild Master)", args => RankCommand(args), isSecret: false, onlyServer: false, isCheat: false);
            new Terminal.ConsoleCommand("gaccept", "- accept a guild invite", args => Accept(), isSecret: false, onlyServer: false, isCheat: false);
            new Terminal.ConsoleCommand("gdecline", "- decline a guild invite", args => Decline(), isSecret: false, onlyServer: false, isCheat: false);
        }
    }
}
