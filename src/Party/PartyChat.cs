/*
 * Party and raid chat. A line typed at the console is cleaned, shown in the sender's own chat
 * window, and sent by routed RPC to the other real members. Incoming RPCs pass a membership check,
 * take the member's own name, are cleaned and checked against the ignore list, then shown. Raid
 * lines go to every member, while party lines go only to the sender's group, and to the
 * cross-server party when one is active. Show builds the coloured line and resets the chat's hide
 * timer.
 */
using System.Linq;
using HarmonyLib;
using ValheimMMO.Server;
using ValheimMMO.Server.Visit;
using ValheimMMO.Social;

namespace ValheimMMO.Party
{
    public static class PartyChat
    {
        public const string PartyColor = "#7fd4ff";
        public const string LootColor = "#ffd75e";
        public const string RaidColor = "#ff8c3a";

        public static void RegisterRpcs(ZRoutedRpc rpc)
        {
            // Both RPC names lead into Receive. The flag picks the raid colour and label, and the
            // RPC name handed to the guard.
            rpc.Register<string, string>("ValheimMMO_PartyChat", (sender, name, text) => Receive(sender, name, text, false));
            rpc.Register<string, string>("ValheimMMO_RaidChat", (sender, name, text) => Receive(sender, name, text, true));
        }

        private static void Receive(long sender, string name, string text, bool raid)
        {
            // Only a party member or the server may speak here.
            var author = PartyManager.Members.FirstOrDefault(m => !m.Simulated && m.PeerId == sender);
            // A line from a sender who is neither a real member nor the server is dropped only
            // when Refuse returns true.
            if (author == null && !RpcGuard.FromServer(sender)
                && RpcGuard.Refuse(raid ? "ValheimMMO_RaidChat" : "ValheimMMO_PartyChat", sender, "not a party member")) return;
            // The name on the line is the member's own, not whatever the packet said.
            if (author != null) name = author.Name;
            name = ChatChannels.Clean(name, true, 16);
            text = ChatChannels.Clean(text, true, 255);
            // Cleaning comes before the empty check, so text that cleans down to nothing is
            // dropped. The ignore list is matched against the cleaned name.
            if (name.Length == 0 || text.Length == 0 || ChatClient.IsIgnored(name)) return;

            if (raid) Show(name, text, RaidColor, "Raid");
            else Show(name, text, PartyColor);
        }

        public static void RegisterCommands()
        {
            // Each command passes the full argument text to Send. The raid commands set the raid
            // flag.
            new Terminal.ConsoleCommand("p", "[text] - party chat", args => Send(args.ArgsAll));
            new Terminal.ConsoleCommand("party", "[text] - party chat", args => Send(args.ArgsAll));
            new Terminal.ConsoleCommand("raid", "[text] - raid chat (the whole raid)", args => Send(args.ArgsAll, true));
            new Terminal.ConsoleCommand("ra", "[text] - raid chat (the whole raid)", args => Send(args.ArgsAll, true));
        }

        public static void Send(string text, bool raid = false)
        {
            var player = Player.m_localPlayer;
            text = ChatChannels.Clean(text, true, 255);
            if (player == null || text.Length == 0) return;
            // While a cross-server party is active, party chat also goes there.
            if (VisitClient.CrossPartyActive && !raid)
            {
                VisitClient.PartySay(text);
                // With a cross-server party active but no local party, the line is echoed locally
                // and Send stops. Without this return, the "not in a party" notice would follow
                // it.
                if (!PartyManager.InParty)
                {
                    Show(player.GetPlayerName(), text, PartyColor);
                    return;
                }
            }
            if (!PartyManager.InParty)
            {
                Show(null, "You are not in a party.", PartyColor);
                return;
            }
            if (raid && !PartyManager.IsRaid)
            {
                Show(null, "You are not in a raid.", PartyColor);
                return;
            }

            var name = player.GetPlayerName();
            if (raid) Show(name, text, RaidColor, "Raid");
            else Show(name, text, PartyColor);

            // Raid lines go to every member; party lines only to my group.
            foreach (var member in PartyManager.Members)
            {
                // Simulated members have no peer to reach. The sender already showed the line to
                // himself above.
                if (member.Simulated || PartyManager.Self(member)) continue;
                if (raid || PartyManager.InMyGroup(member))
                    ZRoutedRpc.instance.InvokeRoutedRPC(member.PeerId,
                        raid ? "ValheimMMO_RaidChat" : "ValheimMMO_PartyChat", name, text);
            }
        }

        /// <summary>
        /// This gives write access to Chat's private hide timer, which Show uses.
        /// </summary>
        private static readonly AccessTools.FieldRef<Chat, float> HideTimer =
            AccessTools.FieldRefAccess<Chat, float>("m_hideTimer");

        public static void Show(string name, string text, string color = PartyColor, string channel = null)
        {
            var chat = Chat.instance;
            if (chat == null) return;

            // Raid lines always pass "Raid". Other lines are labelled "Group" while in a raid and
            // "Party" otherwise.
            channel = channel ?? (PartyManager.IsRaid ? "Group" : "Party");
            // A null name gives a notice line such as "[Party] You are not in a party." With a
            // name, the name, its markup and the text are each wrapped in the colour.
            var line = name == null
                ? "<color=" + color + ">[" + channel + "] " + text + "</color>"
                : "<color=" + color + ">[" + channel + "] " + name + "</color>" + ChatClient.DiscordMarkup(ChatClient.DiscordNameFor(name, null), false) + "<color=" + color + ">: " + text + "</color>";

            chat.AddString(line);
            // The hide timer is zeroed after every added line, which restarts the countdown after
            // which the chat window hides.
            HideTimer(chat) = 0f;
        }
    }
}
