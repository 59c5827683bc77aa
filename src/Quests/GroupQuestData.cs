using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ValheimMMO.Core;

namespace ValheimMMO.Quests
{
    // A quest file: plain JSON under BepInEx\config\ValheimMMO.
    public class GroupQuestDef
    {
        public string id;
        public string title;
        public string text;
        public string label;            // what the bar counts, for the board
        public string kind = "kill";
        /// <summary>
        /// Names match case-insensitively after trimming. An empty target counts as *.
        /// </summary>
        public string target = "*";     // * = anything of the kind, or one prefab, or a | list
        public long goal = 100;         // the total the guild or the realm must reach
        public long minContribution = 1; // what a player must put in to get paid
        public int tier;
        public bool inZone;
        public float weight = 1f;
        public float goldQuests = 3f;
        public float xpLevels = 0.5f;
        public string buff = "xp";      // xp | gather
        public float buffPct = 10f;
        public float buffHours = 24f;
        public int renown = 50;
        public string titleTop;         // the title the top contributor keeps
        // Whether a gather quest is met by handing the goods in; absent counts as yes.
        public bool? handIn;
        /// <summary>
        /// A missing handIn counts as true for gather quests. Other kinds are never hand-in.
        /// </summary>
        [JsonIgnore] public bool IsHandIn { get { return kind == "gather" && handIn != false; } }
        public string pile;

        // The target list, split once.
        [JsonIgnore] HashSet<string> _targets;
        [JsonIgnore] public bool Any { get { return string.IsNullOrEmpty(target) || target == "*"; } }
        public bool Matches(string what)
        {
            if (Any) return true;
            if (string.IsNullOrEmpty(what)) return false;
            // Built on the first Matches call and not rebuilt afterwards, while Targets re-splits
            // target on every read.
            if (_targets == null) _targets = new HashSet<string>(
                target.Split('|').Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
            return _targets.Contains(what);
        }
        // Every prefab a list names; empty where any target counts.
        public IEnumerable<string> Targets
        {
            get { return Any ? Enumerable.Empty<string>() : target.Split('|').Select(s => s.Trim()).Where(s => s.Length > 0); }
        }
    }
    public class GroupQuestFile { public string _comment; public List<GroupQuestDef> quests = new List<GroupQuestDef>(); }

    public static class GroupQuestData
    {
        public static List<GroupQuestDef> Guild = new List<GroupQuestDef>();
        public static List<GroupQuestDef> Realm = new List<GroupQuestDef>();
        public static void Load()
        {
            Guild = Read("guild_quests.json");
            Realm = Read("realm_quests.json");
            Plugin.Log.LogInfo("Guild & realm quests: " + Guild.Count + " guild and " + Realm.Count + " realm quests in the pools");
        }
        static List<GroupQuestDef> Read(string file)
        {
            try
            {
                GroupQuestFile f = JsonConvert.DeserializeObject<GroupQuestFile>(
                    DataFiles.Text(Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), file)) ?? "{}");
                // Entries with no id or a goal of 0 or below are dropped. Null text reads as "{}",
                // an empty pool. Any error is logged and yields an empty pool.
                return (f?.quests ?? new List<GroupQuestDef>()).Where(q => !string.IsNullOrEmpty(q.id) && q.goal > 0).ToList();
            }
            catch (Exception e) { Plugin.Log.LogError("Guild & realm quests: could not read " + file + ": " + e.Message); return new List<GroupQuestDef>(); }
        }
        /// <summary>
        /// The first entry with the id wins, so later duplicates are never returned.
        /// </summary>
        public static GroupQuestDef Get(bool realm, string id) { return (realm ? Realm : Guild).FirstOrDefault(q => q.id == id); }
    }
}
