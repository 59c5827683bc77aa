using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValheimMMO.Social
{
    // Friends lists, server-side: mutual friends (a request has to be accepted)
    // kept per character, requests between two characters, and the bits the
    // panel shows (level, class, whether it is online, where it is).
    public class FriendEntry
    {
        public string Name;
        public string Note = "";
        public long Added;
    }

    /// <summary>
    /// One character's friends, keyed by Owner.
    /// </summary>
    public class FriendList
    {
        public string Owner;
        public List<FriendEntry> Friends = new List<FriendEntry>();

        public FriendEntry Find(string name)
        {
            // The first matching entry by ServerPlayers.Same; null when there is none.
            return System.Linq.Enumerable.FirstOrDefault(Friends, f => ServerPlayers.Same(f.Name, name));
        }
    }

    /// <summary>
    /// A request from one character to another, pending until accepted, declined or cancelled.
    /// </summary>
    public class FriendRequest
    {
        public string From;
        public string To;
        public string Note = "";
        public long At;
    }

    public class FriendStore
    {
        public List<FriendList> Lists = new List<FriendList>();
        public List<FriendRequest> Requests = new List<FriendRequest>();
    }

    // What a client's friends panel needs: both lists plus the handful of
    // per-friend facts only the server can know.
    public class FriendsView
    {
        public class Entry
        {
            public string Name;
            public string Note;
            public bool Online;
            public int Level;
            public string ClassId;
            public string Zone;
            public string Realm;
            public bool Discord;
            public string DiscordName;
        }

        public class Pending
        {
            public string Name;
            public long At;
        }

        public int Max;
        public Entry[] Friends;
        public Pending[] Incoming;
        public Pending[] Outgoing;
    }
}
