using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ValheimMMO.Social
{
    /// <summary>
    /// One mute of one player, kept in ChatStore.Mutes. Its text fields start empty rather than
    /// null.
    /// </summary>
    public class ChatMute
    {
        public string Name;
        public string Account = "";
        public long At;
        public long Until;
        public string By = "";
        public string Reason = "";
    }

    /// <summary>Whose chat one player hides, and the channels they have turned off.</summary>
    public class ChatPrefs
    {
        public string Owner;                                          // the player's name
        public List<string> Ignores = new List<string>();
        public List<string> Left = new List<string>();                // optional channels they have left
    }

    /// <summary>What the chat server keeps: who is muted and everyone's chat settings.</summary>
    public class ChatStore
    {
        public List<ChatMute> Mutes = new List<ChatMute>();
        public List<ChatPrefs> Players = new List<ChatPrefs>();
    }

    /// <summary>What one player hears about their own chat: their channels, their ignores and the mute.</summary>
    public class ChatStateView
    {
        /// <summary>
        /// May be null; IsIgnored then treats the player as ignoring nobody.
        /// </summary>
        public string[] Ignores;
        public string[] Left;
        public long MutedUntil;
        public bool Bridge;               // global talks to Discord
    }

    /// <summary>A line from Discord for the Global channel.</summary>
    public class BridgeMessage
    {
        public long Id;
        public long At;
        public string Name;               // their Discord username
        public string ClassId;
        public string ClassName;
        public string Text;
        public int Level;
        public bool Gm;
    }
}
