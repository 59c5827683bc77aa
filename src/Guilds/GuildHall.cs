/*
 * Plain data holders for a guild's hall. GuildHallData is the record written and read with
 * Newtonsoft.Json, and fields marked JsonIgnore are left out of that JSON. GuildHallView, with its
 * nested UpgradeView, carries flat values such as radius, cooldowns and per-upgrade costs. Apart
 * from the Has check and the Level lookup, these types hold no logic, so every rule about filling
 * them lies with their callers.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ValheimMMO.Guilds
{
    public class GuildHallData
    {
        public int Marks;
        public float WardX;
        public float WardY;
        public float WardZ;
        public float X;
        public float Y;
        public float Z;
        public long Registered;
        public long Gold;
        public int Copper;
        public string Stone = "";
        public string Ward = "";
        public string StoneMark = "";
        public string WardMark = "";
        public string StonePrefab = "";
        public string WardPrefab = "";
        public string LegacyStone = "";
        public string LegacyWard = "";
        public string RegisteredBy = "";
        public string Lapsed = "";
        /// <summary>
        /// Collections and strings are initialized so a newly constructed record starts with empty
        /// values rather than null.
        /// </summary>
        public Dictionary<string, int> Levels = new Dictionary<string, int>();
        public Dictionary<string, int> Coffer = new Dictionary<string, int>();
        public List<HallLogEntry> Log = new List<HallLogEntry>();
        public Dictionary<string, long> Contributed = new Dictionary<string, long>();
        public Dictionary<string, long> LastRecall = new Dictionary<string, long>();
        public Dictionary<string, long> LastShard = new Dictionary<string, long>();
        public List<string> Report = new List<string>();
        /// <summary>
        /// Excluded from serialization, so a record loaded from JSON starts with this left at
        /// false.
        /// </summary>
        [JsonIgnore]
        public bool Unmatched;
        /// <summary>
        /// Computed on each read and never stored. It is true when either Stone or StoneMark is
        /// non-empty, so a record with only StoneMark set still counts. A fresh record, with both
        /// at "", gives false.
        /// </summary>
        [JsonIgnore]
        public bool Has { get { return !string.IsNullOrEmpty(Stone) || !string.IsNullOrEmpty(StoneMark); } }
        /// <summary>
        /// TryGetValue avoids a KeyNotFoundException for an unknown id, but a null id still throws
        /// ArgumentNullException.
        /// </summary>
        public int Level(string id) { int l; return Levels.TryGetValue(id, out l) ? l : 0; } // 0 when the upgrade has no level yet
    }

    public class HallLogEntry
    {
        public long T;
        public string Name;
        public string Text;
    }

    public class GuildHallView
    {
        public string Guild;
        public string Lapsed;
        public string RegisteredBy;
        public bool Has;
        public bool Active;
        public bool CanManage;
        public float X;
        public float Y;
        public float Z;
        public float Radius;
        public long Gold;
        public long Now;
        public long Registered;
        public long RecallReadyIn;
        public long RecallCooldown;
        public long ShardReadyIn;
        public string Requirements;
        public Dictionary<string, int> Coffer = new Dictionary<string, int>();
        public List<HallLogEntry> Log = new List<HallLogEntry>();
        /// <summary>
        /// A list of pairs rather than a dictionary, so the entries keep the order they were added
        /// in.
        /// </summary>
        public List<KeyValuePair<string, long>> Top = new List<KeyValuePair<string, long>>();
        public List<UpgradeView> Upgrades = new List<UpgradeView>();
        public List<string> Report = new List<string>();

        public class UpgradeView
        {
            public string Id;
            public string Name;
            public string Description;
            public string Current;
            public string Next;
            public string Requires;
            public string Missing;
            public int Level;
            public int Max;
            public long Gold;
            public bool CanBuy;
            public Dictionary<string, int> Cost = new Dictionary<string, int>();
        }
    }
}
