/*
 * Defines the shapes serialized as JSON for group quests: the server's store of the week's realm
 * and per-guild quests with per-player contributions, buffs, titles and pending rewards, and the
 * smaller view and reward objects sent to one player. GroupQuestClient deserializes GroupQuestView
 * and GroupReward, and reads the per-quest Q and per-buff B entries. Goals, progress and
 * contributions are long counts, while Until, Now and WeekEnd are Unix seconds on the server's
 * clock.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ValheimMMO.Quests
{
    // A guild-scope or realm-scope quest in the week's pool.
    public class GroupQuest
    {
        public string Scope = "realm"; // realm | guild
        public string Guild = "";
        public string Id;
        public string Title;
        public string Text;
        public string Label;
        public string Kind;
        public string Target;
        public int Tier;
        public bool InZone;
        public long Goal;
        public long Progress;            // the shared guild or realm total
        /// <summary>
        /// Any scope other than realm reads as false here.
        /// </summary>
        [JsonIgnore] public bool IsRealm { get { return Scope == "realm"; } }
        public Dictionary<string, long> By = new Dictionary<string, long>(); // per player, keyed by name
        /// <summary>
        /// Tries the exact name key first, then the first entry ServerPlayers.Same treats as the
        /// same player, and gives 0 when nothing matches.
        /// </summary>
        public long Of(string name)
        {
            long v;
            if (By.TryGetValue(name, out v)) return v;
            return By.Where(kv => ValheimMMO.Social.ServerPlayers.Same(kv.Key, name)).Select(kv => kv.Value).FirstOrDefault();
        }
        /// <summary>
        /// The contribution a player needs before being paid.
        /// </summary>
        public long Need;
        public bool Done;
        public long DoneAt;
        public List<string> Paid = new List<string>();   // who the quest rewarded
        public float GoldQuests;
        public float XpLevels;
        public string Buff;
        public float BuffPct;
        public float BuffHours;
        public int Renown;
        public string TitleTop;
        public bool HandIn;
        public string Pile;
    }

    public class GroupBuff { public string Kind; public string Guild = ""; public string Player = ""; public string Source; public float Pct; public long Until; }
    public class GroupTitle { public string Name; public string Title; public string Quest; public long Until; }
    // A reward for one player.
    public class GroupReward
    {
        /// <summary>
        /// Unique per reward; the client stores it to refuse duplicates and sends it back in a
        /// claim request.
        /// </summary>
        public long Id;
        public string Quest, Title, Scope;
        public long Copper;
        public float XpLevels;
        public int Level;
        public bool Top;
        public string TitleTop;
        public long Contributed;
        public long Created;
    }

    public class GroupQuestStore
    {
        public string Week = "";
        public List<GroupQuest> Realm = new List<GroupQuest>();
        public Dictionary<string, List<GroupQuest>> Guilds = new Dictionary<string, List<GroupQuest>>(); // per guild name
        public Dictionary<string, long> Renown = new Dictionary<string, long>();   // per guild name
        public Dictionary<string, int> GuildDone = new Dictionary<string, int>();
        public List<GroupBuff> Buffs = new List<GroupBuff>();
        public List<GroupTitle> Titles = new List<GroupTitle>();
        public Dictionary<string, List<GroupReward>> Pending = new Dictionary<string, List<GroupReward>>(); // per player name
        /// <summary>
        /// Source of reward ids, starting at 1.
        /// </summary>
        public long NextRewardId = 1;
        public List<string> Log = new List<string>();
    }

    // What a player is handed: the pool relevant to them, what they have contributed, and what
    // is live on them. Expired buffs are filtered out by the client against the server's clock.
    public class GroupQuestView
    {
        public bool Enabled;
        public string Week = "";
        /// <summary>
        /// Server Unix seconds at send time; the client derives its clock skew from it.
        /// </summary>
        public long Now;
        public long WeekEnd;
        public string Guild = "";
        public long Renown;
        public long RenownNext;
        public string RenownRank = "";
        public int GuildDone;
        public List<Q> GuildQuests = new List<Q>();
        public List<Q> RealmQuests = new List<Q>();
        public List<B> Buffs = new List<B>();
        public Dictionary<string, string> Titles = new Dictionary<string, string>();
        public class Q
        {
            public string Id, Scope, Title, Text, Label, Rewards;
            /// <summary>
            /// Mine is the receiving player's own contribution; the client recomputes Participant
            /// from Mine and Need when it applies deltas.
            /// </summary>
            public long Goal, Progress, Mine, Need;
            public bool Done, Participant, HandIn;
            public int Participants;
            public List<KeyValuePair<string, long>> Top = new List<KeyValuePair<string, long>>();
        }
        public class B { public string Kind, Source; public float Pct; public long Until; }
    }
}
