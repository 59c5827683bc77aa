using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.UI;

// The client side of the Discord page: what the realm knows about your
// linked account, which of your people are in voice, and the find list.

namespace ValheimMMO.Social
{
    /// <summary>
    /// Deserialized from the server's JSON in RPC_State. Fields the JSON lacks keep their defaults.
    /// </summary>
    public class DiscordView
    {
        /// <summary>What the realm knows about your Discord link and choices.</summary>
        public bool Known, Linked, Member, Voice, ShowName, Findable, ChatName, InVoice;
        /// <summary>
        /// null when the group has no voice channel. VoiceLine and OpenVoice both handle that.
        /// </summary>
        public GroupVoice Party, Guild;

        public class GroupVoice
        {
            public string Kind, Name, Url;
            public int InVoice;
            public bool Here;
        }
    }

    /// <summary>One entry from the find RPC (a JSON array in DiscordLinkClient.Found).</summary>
    public class DiscordFindEntry
    {
        public string Name, ClassId, DiscordName;
        public int Level;
        public bool Online;
    }

    /// <summary>Your own choices, kept per account, in the server's shape.</summary>
    public class DiscordPrefs
    {
        public bool ShowName, Findable;
        /// <summary>
        /// Voice and chat name start on. Showing the name and being findable start off.
        /// </summary>
        public bool Voice = true;
        public bool ChatName = true;
    }

    public class DiscordPrefStore
    {
        public Dictionary<string, DiscordPrefs> Accounts = new Dictionary<string, DiscordPrefs>();
    }

    /// <summary>
    /// Keeps the client's picture of the Discord link fresh, and hands voice
    /// channels off to Discord by their deep links.
    /// </summary>
    public static class DiscordLinkClient
    {
        const string StateRpc = "ValheimMMO_DiscordState";
        const string MsgRpc = "ValheimMMO_DiscordMsg";
        const string FindRpc = "ValheimMMO_DiscordFind";
        public const string Color = "#8c9eff";

        static ZRoutedRpc _registeredOn;
        static Player _helloFor;

        /// <summary>How often the panel re-asks for the find list while it is open.</summary>
        public const float FindEvery = 5.5f;
        static float _lastFind = -100f;

        /// <summary>The normalised link record, or null until the realm has answered.</summary>
        public static DiscordView View { get; private set; }
        /// <summary>The realm's find list, or null while none has come.</summary>
        public static List<DiscordFindEntry> Found { get; private set; }
        /// <summary>Ticks when View or Found changed, for the panel's cheap poll.</summary>
        public static int Version { get; private set; }
        /// <summary>What clicking a voice button would open, for the self-check.</summary>
        public static string LastOpened { get; private set; }

        /// <summary>The Discord lines shown in chat.</summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>Plugin.Update: wire the client handler and say hello, once.</summary>
        public static void Tick()
        {
            // Leaving the world clears everything, so the next world asks afresh.
            if (ZRoutedRpc.instance == null) { _registeredOn = null; View = null; Found = null; _helloFor = null; _lastFind = -100f; return; }
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>(StateRpc, RPC_State);
                _registeredOn.Register<string>(MsgRpc, (_, text) => Show(text));
                _registeredOn.Register<string>(FindRpc, RPC_Find);
            }
            var me = Player.m_localPlayer;
            // Asked once per local Player object, so a new player object asks again.
            if (me != null && !ReferenceEquals(_helloFor, me)) { _helloFor = me; Request("state"); }
        }

        public static void Request(string op, string arg = "")
        {
            if (ZRoutedRpc.instance == null) return;
            // With the link off no state or find traffic goes out.
            if (!FeatureSwitches.DiscordLink && (op == "state" || op == "find")) return;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_DiscordReq", op, arg ?? "");
        }

        public static void Show(string line) => ClientChat.Show(Log, Color, line);

        static void RPC_State(long sender, string json)
        {
            try
            {
                // An empty reply clears View. VoiceLine then returns null.
                View = string.IsNullOrEmpty(json) ? null
                    : JsonConvert.DeserializeObject<DiscordView>(json);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Discord view: " + e.Message); View = null; }
            // Bumped even after a failed parse, so the panel redraws.
            Version++;
        }

        static void RPC_Find(long sender, string json)
        {
            try
            {
                // A JSON null or a parse error both leave an empty list, so Found is never null
                // after a reply.
                Found = JsonConvert.DeserializeObject<List<DiscordFindEntry>>(json)
                    ?? new List<DiscordFindEntry>();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Discord find: " + e.Message); Found = new List<DiscordFindEntry>(); }
            Version++;
        }

        /// <summary>key is showName/findable/voice/chatName; 1/0 each.</summary>
        public static void Set(string key, bool on) => Request("set", key + "=" + (on ? "1" : "0"));

        /// <summary>One list at a time; rate-limited so flicking a toggle is free.</summary>
        public static void Find(bool fresh = false)
        {
            // The limit also applies when fresh is set. A call within 5.5 seconds is dropped
            // whole, clearing included.
            if (Time.realtimeSinceStartup - _lastFind < FindEvery) return;
            _lastFind = Time.realtimeSinceStartup;
            // Clearing Found lets the panel show that a new list is on its way.
            if (fresh && Found != null) { Found = null; Version++; }
            Request("find");
        }

        /// <summary>"party" or "guild": leave your voice channel and join this one.</summary>
        public static void MoveMe(string kind) => Request("move", kind);

        // ---- The deep links --------------------------------------------------

        static readonly Regex ChannelUrl
            = new Regex(@"^https://discord\.com/channels/\d{5,25}/\d{5,25}$");

        /// <summary>
        /// Exactly two numeric ids of 5 to 25 digits each. Any other URL is refused.
        /// </summary>
        public static bool IsChannelUrl(string url) => url != null && ChannelUrl.IsMatch(url);

        /// <summary>
        /// Join a voice channel by its deep link. Return false only if there is
        /// no channel to join; the url must fit
        /// ^https://discord\.com/channels/\d{5,25}/\d{5,25}$.
        /// </summary>
        public static bool OpenVoice(DiscordView.GroupVoice voice, bool dryRun = false)
        {
            if (voice == null || !IsChannelUrl(voice.Url))
            {
                Toast.Show("No voice channel to join.", null, 3f);
                return false;
            }
            // A dry run only picks what would be opened. LastOpened records the pick either way.
            LastOpened = dryRun ? DiscordOpen.Choose(voice.Url) : DiscordOpen.Open(voice.Url);
            Show("Opening " + voice.Name + " on Discord...");
            return true;
        }

        // ---- What the panel shows about voice -------------------------------

        /// <summary>The line under the Discord rows of your party/guild group.</summary>
        public static string VoiceLine(DiscordView.GroupVoice voice, string kind)
        {
            var view = View;
            if (view == null || !view.Known)
                return null;
            if (!view.Linked)
                return "Link Discord on the website (Account page) to talk with your " + kind + " in a voice channel.";
            if (!view.Voice)
                return "Voice channels are off for you (Settings > Discord).";
            if (voice == null)
                return "A voice channel opens on Discord when 2 linked members of your " + kind + " are online.";
            // 0, 1 and more than one each get their own wording.
            string who = voice.InVoice == 0 ? "nobody in it yet"
                : voice.InVoice == 1 ? "1 in voice" : voice.InVoice + " in voice";
            return "Voice on Discord: " + voice.Name + "  ·  " + who + (voice.Here ? "  ·  you're in it" : "");
        }

        /// <summary>Move button: you are in voice, but not in this channel.</summary>
        public static bool CanMove(DiscordView.GroupVoice voice)
            => voice != null && View != null && View.InVoice && !voice.Here;
    }
}
