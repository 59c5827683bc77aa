using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Quests
{
    // ----- the deed (json) -----

    public class CapitalReward
    {
        // "buff" applies a status effect; "monument" is a listing of the
        // realm's builders with no effect.
        public string kind = "buff";
        public string name;
        public string text;
        /// <summary>
        /// Clamped to 1..240 minutes when the buff is taken.
        /// </summary>
        public float minutes = 30f;
        // Clamped when the buff is taken.
        public float healthRegen = 1f, staminaRegen = 1f, carry = 0f, runStamina = 0f, jumpStamina = 0f;
        public int top = 10;
        public bool worldBuff = true;
        public string icon;            // item prefab whose icon the buff shows; empty uses MeadTasty
        public string vendor;
    }

    public class CapitalProjectDef
    {
        public string id, title, text;
        public int tier;
        // What each stage consumes, in order.
        public List<string> stages = new List<string>();
        // What finishing it does.
        public CapitalReward reward = new CapitalReward();
    }

    public class CapitalProjectFile
    {
        public string _comment;
        public List<CapitalProjectDef> projects = new List<CapitalProjectDef>();
        public Dictionary<string, List<string>> piles = new Dictionary<string, List<string>>();
        // Which pile a quest stands for, by its first target.
        public Dictionary<string, string> pileKinds = new Dictionary<string, string>();
    }

    public static class CapitalProjectData
    {
        private static CapitalProjectFile _file;
        /// <summary>
        /// Loaded on first use; calling Load again rereads the file.
        /// </summary>
        public static CapitalProjectFile File { get { if (_file == null) Load(); return _file; } }
        public static List<CapitalProjectDef> Projects => File.projects;

        public static void Load()
        {
            try
            {
                // Null text is read as "{}", and a JSON null becomes an empty file. A parse error
                // is logged and also leaves an empty file.
                _file = JsonConvert.DeserializeObject<CapitalProjectFile>(DataFiles.Text(Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "capital_projects.json")) ?? "{}") ?? new CapitalProjectFile();
            }
            catch (Exception e) { Plugin.Log.LogError("Capital projects: could not read capital_projects.json: " + e.Message); _file = new CapitalProjectFile(); }
            // This runs after the catch, so it covers the fallback too. Projects with no id or no
            // stages are dropped.
            _file.projects = _file.projects.Where(p => !string.IsNullOrEmpty(p.id) && p.stages != null && p.stages.Count > 0).ToList();
            Plugin.Log.LogInfo($"Capital projects: {_file.projects.Count} projects, {_file.piles.Count} kinds of pile");
        }

        /// <summary>
        /// A null id finds nothing. With duplicate ids, the first one listed wins.
        /// </summary>
        public static CapitalProjectDef Get(string id) => id == null ? null : Projects.FirstOrDefault(p => p.id == id);

        // Which pile a pile-quest stands for: the quest's own pile, else the
        // kind of its first target, else "stone".
        public static string PileOf(GroupQuestDef d)
        {
            if (d == null) return "stone";
            if (!string.IsNullOrEmpty(d.pile)) return d.pile;           // set by the theme itself
            string stone = d.Targets.FirstOrDefault();
            // Only the first target is consulted. No target, or one missing from pileKinds, falls
            // back to "stone".
            return stone != null && File.pileKinds.TryGetValue(stone, out var k) ? k : "stone";
        }

        // The step a pile shows, 0..4, from progress against its goal.
        public static int StepOf(long progress, long goal, bool done)
        {
            // For example, 600 of 1000 gives 600*4/1000 = 2, and reaching or passing the goal
            // gives 4. A done pile, a goal of zero or less, or no progress shows 0.
            if (done || goal <= 0 || progress <= 0) return 0;
            return (int)Math.Min(4L, progress * 4 / goal);
        }
    }

    public class CapitalProjectStore
    {
        public int Banked;             // resources not yet spent on a stage
        public Dictionary<string, int> Built = new Dictionary<string, int>();     // per project: stages standing
        public Dictionary<string, long> Finished = new Dictionary<string, long>(); // per project: when
        public Dictionary<string, Dictionary<string, long>> Builders = new Dictionary<string, Dictionary<string, long>>();
        public List<string> Counted = new List<string>();
        public List<string> Log = new List<string>();   // rolling
    }
}
