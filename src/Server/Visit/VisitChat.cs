using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ValheimMMO.Guilds;
using ValheimMMO.Server.Hub;
using ValheimMMO.Social;

namespace ValheimMMO.Server.Visit
{
    /// <summary>
    /// Chat across realms: guild lines for visitors and their guild at home, whispers to name@realm, and a global channel
    /// shared by realms of the same kind. Everything goes over the hub notes.
    ///
    /// A whisper to a player who is not online is dropped.
    /// </summary>
    public static class VisitChat
    {
        public const string GuildType = "guild_line";
        public const string WhisperType = "whisper_x";

        internal static void Register()
        {
            HubNotes.On(GuildType, OnGuildLine);
            HubNotes.On(WhisperType, OnWhisper);
            HubNotes.On(GlobalType, OnGlobal);
        }

        // The global channel. Lines go to every other realm of the same kind that is fresh in the directory.
        public const string GlobalType = "global_line";
        public static readonly List<string> GlobalIn = new List<string>();
        /// <summary>
        /// Global lines older than this many seconds on arrival are dropped.
        /// </summary>
        const long GlobalStale = 60;

        public static void GlobalOut(string from, string text)
        {
            if (!HubClient.Configured) return;
            // Only when this realm is listed in the directory; its kind decides which realms hear the line.
            List<Newtonsoft.Json.Linq.JObject> dir = VisitMail.Directory.ToList();
            string kind = (string)dir.FirstOrDefault(r => (string)r["id"] == HubClient.RealmId)?["kind"];
            if (kind == null) return;
            JObject o = new JObject {["from"] = from, ["text"] = text, ["at"] = ServerPlayers.Now, ["tag"] = ChatServer.DiscordNameOf(from)};
            foreach (JObject r in dir)
            {
                string id = (string)r["id"];
                // Skips this realm, realms of another kind and realms marked stale. A realm
                // without a fresh flag still gets the line.
                if (string.IsNullOrEmpty(id) || id == HubClient.RealmId || (string)r["kind"] != kind || (bool?)r["fresh"] == false) continue;
                HubNotes.Send(GlobalType, id, o);
            }
        }

        static void OnGlobal(string realm, JObject line)
        {
            string from = (string)line["from"] ?? "";
            string text = ChatChannels.Clean((string)line["text"] ?? "");
            if (from.Length == 0 || text.Length == 0) return;
            // A line without a time counts as sent at 0.
            if (ServerPlayers.Now - ((long?)line["at"] ?? 0) > GlobalStale) return;
            string display = from + "@" + VisitMail.RealmNameOf(realm);
            string tag = ChatChannels.Clean((string)line["tag"] ?? "", true, 32);
            GlobalIn.Add(display + "|" + text);
            // Only the last 20 global lines are kept.
            if (GlobalIn.Count > 20) GlobalIn.RemoveAt(0);
            foreach (string n in ServerPlayers.OnlineNames())
            {
                // Players who left the global channel or ignore the sender don't get the line.
                if (!ChatServer.HasLeft(n, "global") && !ChatServer.Ignores(n, from)) ChatServer.Deliver(n, "global", display, text, "", tag);
            }
        }

        public static string GuildSay(string me, string text)
        {
            // Shown to the speaker here and sent to the home realm, which delivers it to the guild there and passes it on
            // to members who are away.
            VisitHost.Visitor v = VisitHost.Of(me);
            // The test is on being a visitor here. Anyone who is not gets this reply.
            if (v == null) return "You are not in a guild.";
            text = ChatChannels.Clean(text);
            if (text.Length == 0) return null;
            // Echoed to the speaker at once. If the home realm can't be reached, they are told
            // afterwards.
            ChatServer.Deliver(me, "guild", me, text, "");
            HubNotes.Send(GuildType, v.Home, new JObject {["from"] = me, ["text"] = text, ["visitor"] = true}, e => Visits.Tell(me, "Your guild at home can't be reached right now.", false));
            return null;
        }

        public static void GuildOut(Guild g, string from, string text, string exceptRealm = null)
        {
            foreach (GuildMember m in g.Members)
            {
                VisitHome.AwayEntry w = VisitHome.ActiveFor(m.Name);
                // Only members hosted on another realm are sent the line. The sender is skipped so
                // the line does not come back to them.
                if (w == null || w.State != "hosted" || string.Equals(m.Name, from, StringComparison.OrdinalIgnoreCase)) continue;
                HubNotes.Send(GuildType, w.Host, new JObject {["from"] = from, ["text"] = text, ["to"] = m.Name});
            }
        }

        static void OnGuildLine(string realm, JObject line)
        {
            string from = (string)line["from"] ?? "";
            string text = ChatChannels.Clean((string)line["text"] ?? "");
            if (text.Length == 0) return;
            if ((bool?)line["visitor"] == true)
            {
                // From a visitor's host: accepted only from the realm that hosts the sender. Delivered to the guild members
                // online here and passed on to those away.
                VisitHome.AwayEntry w = VisitHome.ActiveFor(from);
                // Lines that name a sender hosted elsewhere, or not away at all, are ignored.
                if (w == null || w.Host != realm) return;
                Guild g = GuildServer.GuildOf(from);
                if (g == null) return;
                HashSet<string> here = ServerPlayers.OnlineNames();
                foreach (GuildMember m in g.Members.Where(m => here.Contains(m.Name))) ChatServer.Deliver(m.Name, "guild", from, text, "");
                GuildOut(g, from, text, realm);
            }
            else
            {
                string target = (string)line["to"] ?? "";
                VisitHost.Visitor v = VisitHost.Of(target);
                // A line for a visitor is accepted only from that visitor's home realm.
                if (v == null || v.Home != realm) return;
                ChatServer.Deliver(target, "guild", from, text, "");
            }
        }

        public static string Whisper(string me, string target, string text)
        {
            // Name@realm; an unknown realm is reported back.
            int at = target.IndexOf('@');
            string who = target.Substring(0, at).Trim();
            // The realm part is looked up by name in the directory.
            string realm = VisitMail.RealmIdOf(target.Substring(at + 1).Trim());
            if (realm == null) return "No realm called " + target.Substring(at + 1).Trim() + " is known.";
            // A whisper to this realm is handled as a local one.
            if (realm == HubClient.RealmId) return ChatServer.Handle(me, "whisper", text, who);
            HubNotes.Send(WhisperType, realm, new JObject {["from"] = me, ["fromRealm"] = HubClient.RealmId, ["to"] = who, ["text"] = text}, e => ServerPlayers.Send(me, "ValheimMMO_ChatMsg", "system", "", "That realm can't be reached right now.", "", ""));
            // The sender sees the line even when the recipient turns out to be offline and it is
            // dropped there.
            ChatServer.Deliver(me, "whisper", who + "@" + VisitMail.RealmNameOf(realm), text, "to");
            return null;
        }

        static void OnWhisper(string realm, JObject w)
        {
            string to = (string)w["to"] ?? "";
            string from = (string)w["from"] ?? "?";
            string text = ChatChannels.Clean((string)w["text"] ?? "");
            if (text.Length == 0) return;
            // Names are matched with ServerPlayers.Same, and the line goes to the name as it is
            // spelled online.
            string online = ServerPlayers.OnlineNames().FirstOrDefault(n => ServerPlayers.Same(n, to));
            // The sender is not told when the recipient ignores them.
            if (online == null || ChatServer.Ignores(online, from)) return; // not online: dropped
            ChatServer.Deliver(online, "whisper", from + "@" + VisitMail.RealmNameOf(realm), text, "from");
        }
    }
}
