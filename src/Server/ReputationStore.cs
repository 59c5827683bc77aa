/*
 * Shapes for reputation data as serialized by Json.NET. A RepStore holds a list of RepRecord
 * entries, each with named point totals, a kill count, two sets of string keys, and a Ver field
 * with the constant Current beside it.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ValheimMMO.Server
{
    public class RepRecord
    {
        public string Name;
        public Dictionary<string, int> Points = new Dictionary<string, int>();
        public long Kills;
        public HashSet<string> Quests = new HashSet<string>();
        public HashSet<string> Rewarded = new HashSet<string>();
        public int Ver;
        public const int Current = 2;
    }

    public class RepStore
    {
        public List<RepRecord> Records = new List<RepRecord>();
    }
}
