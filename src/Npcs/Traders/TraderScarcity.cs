using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Professions;
using ValheimMMO.Server;
using ValheimMMO.World;

namespace ValheimMMO.Npcs.Traders
{
    /// <summary>Which professions the realm lacks, and where: one number per
    /// profession per settlement tier, recomputed every
    /// TraderData.scarcityMinutes from the characters that played in the last
    /// TraderData.activeDays days.  0 means plenty, 1 means not one character
    /// in reach.</summary>
    public static class TraderScarcity
    {
        public static readonly string[] Crafting = { "Blacksmithing", "Leatherworking", "Tailoring", "Alchemy", "Enchanting", "Engineering" };
        public static readonly string[] Secondary = { "Cooking", "FirstAid" };
        public static readonly string[] Gathering = { "Mining", "Logging", "Herbalism", "Skinning" };
        public const string Fishing = "Fishing";
        /// <summary>
        /// Characters read per Tick while a recompute runs. At 1, a census of 200 active characters
        /// takes 200 ticks.
        /// </summary>
        private const int PerTick = 1;
        /// <summary>
        /// Every profession counted, in this order. Compute and Describe walk this list, so a name
        /// missing here gets no table row, and Of returns 0 for it unless a value is forced.
        /// </summary>
        public static IEnumerable<string> All { get { return Crafting.Concat(Secondary).Concat(Gathering).Concat(new[] { Fishing }); } }

        /// <summary>The share of the active characters a profession is valued
        /// against: one in three for crafting (and anything else), one in two
        /// for gathering, one in four for fishing.</summary>
        public static float ShareOf(string prof)
        {
            if (Crafting.Contains(prof)) return 1f / 3f;
            if (Gathering.Contains(prof)) return 1f / 2f;
            if (prof == Fishing) return 1f / 4f;
            // Any other name is valued as crafting.
            return 1f / 3f;
        }

        private static string FilePath { get { return Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "trader_scarcity.json"); } }

        private class Store
        {
            public long ComputedAt = 0;
            public int Active = 0;
            /// <summary>Profession -> scarcity 0..1 per tier.</summary>
            public Dictionary<string, float[]> Table = new Dictionary<string, float[]>();
            /// <summary>Profession -> characters that have it, per tier.</summary>
            public Dictionary<string, int[]> Have = new Dictionary<string, int[]>();
            public int[] Demand = new int[0];
            /// <summary>Forced values, saved with the table until cleared.</summary>
            public Dictionary<string, float> Forced = new Dictionary<string, float>();
        }
        private static Store _store;

        public class Census
        {
            public int Level;
            /// <summary>Every profession the character keeps, with its skill.</summary>
            public Dictionary<string, float> Skills = new Dictionary<string, float>();
        }

        // ---- reading the characters ------------------------------------

        /// <summary>What a saved character knows: the profession rows
        /// (crafting, secondary and profession lists, plus fishing), each with
        /// its skill.</summary>
        public static Census Read(Dictionary<string, string> custom, int level)
        {
            Census c = new Census { Level = level };
            if (custom == null) return c;
            // Ordinal set, so a name listed in more than one row is read once.
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            foreach (string key in new[] { "ValheimMMO.Crafts", "ValheimMMO.Secondary", "ValheimMMO.Professions" })
            {
                string csv;
                if (custom.TryGetValue(key, out csv))
                    foreach (string s in csv.Split(','))
                        if (s.Length > 0) names.Add(s.Trim());
            }
            // Fishing counts as soon as the key exists, whatever it holds.
            if (custom.ContainsKey("ValheimMMO.Fishing")) names.Add(Fishing);
            foreach (string name in names) c.Skills[name] = ProfessionRanks.SkillOf(custom, name);
            return c;
        }

        /// <summary>The lowest positive skill any consumable of the named
        /// profession needs at a tier, or the tier's own skill when there is
        /// none.</summary>
        public static float SkillFor(string prof, int tier)
        {
            float worst = float.MaxValue;
            foreach (Consumables.Def d in Consumables.All)
            {
                if (d.tier != tier) continue;
                if (d.ProfessionName != prof) continue;
                // Zero or negative skill requirements are ignored.
                if (d.skill > 0) worst = Mathf.Min(worst, d.skill);
            }
            // Still MaxValue means no consumable at this tier asked for a positive skill.
            return worst < float.MaxValue ? worst : ProfessionData.TierSkill(tier);
        }

        /// <summary>Recompute the table from the saved characters.  Taken a few
        /// at a time; Tick notices the time has come, Begin starts it by hand.</summary>
        public static bool Running { get { return _pending != null; } }
        private static List<string> _pending = null;
        private static readonly List<Census> Seen = new List<Census>();

        /// <summary>The cadence entry point: recompute when the saved table is
        /// due, and take the queue a few characters at a time until the table
        /// is new.</summary>
        private static float _nextCheck = 0;
        public static void Tick()
        {
            if (_store == null) Load();
            // While a census runs, each call takes one step, without the 30-second wait.
            if (_pending != null) { Step(); return; }
            if (Time.time < _nextCheck) return;
            // The due check runs at most every 30 seconds of game time, even while the character
            // server is inactive.
            _nextCheck = Time.time + 30;
            if (!CharacterServer.Active) return;
            // The interval is at least 5 minutes. With scarcityMinutes 60, a table computed at
            // 1000 is due at 4600. A store never computed has ComputedAt 0, so it is due at once.
            long due = _store.ComputedAt + Mathf.Max(5, TraderData.Data.scarcityMinutes) * 60L;
            if (TraderServer.Now >= due) Begin();
        }

        /// <summary>
        /// Calling Begin during a census drops its queue and starts over.
        /// </summary>
        public static void Begin()
        {
            if (_store == null) Load();
            if (!CharacterServer.Active) return;
            // The characters that played in the last activeDays days.
            _pending = CharacterServer.PlayedSince(TraderServer.Now - Mathf.Max(1, TraderData.Data.activeDays) * 86400L);
            // Seen is cleared along with the new queue, so characters from an abandoned census are
            // not counted twice.
            Seen.Clear();
        }

        private static void Step()
        {
            for (int n = 0; n < PerTick && _pending.Count > 0; n++)
            {
                // Taking from the end keeps RemoveAt cheap. The order characters are read in does
                // not change the result.
                int last = _pending.Count - 1;
                string name = _pending[last];
                _pending.RemoveAt(last);
                SaveSummary s = null;
                // A character whose summary throws or comes back null is dropped and does not
                // count toward Active.
                try { s = CharacterServer.SummaryOf(name); }
                catch (Exception) { s = null; }
                if (s != null) Seen.Add(Read(s.Custom, s.Level));
            }
            if (_pending.Count > 0) return;

            // The queue is cleared first, so Running is false by the time the table is saved.
            _pending = null;
            Compute(Seen);
        }

        /// <summary>The final step, separable so it can be driven with
        /// invented characters: the per-tier sums and the entries.</summary>
        public static void Compute(List<Census> seen)
        {
            if (_store == null) Load();
            // Every per-tier array below has one slot per zone.
            int tiers = Zones.All.Length;

            _store.Active = seen.Count;
            _store.Demand = new int[tiers];
            // Table and Have are rebuilt whole, while Forced values survive a recompute.
            _store.Table = new Dictionary<string, float[]>();
            _store.Have = new Dictionary<string, int[]>();

            for (int t = 0; t < tiers; t++)
                _store.Demand[t] = seen.Count(c => c.Level >= Zones.All[t].Min);

            foreach (string prof in All)
            {
                float[] scarcity = new float[tiers];
                int[] have = new int[tiers];
                for (int t = 0; t < tiers; t++)
                {
                    float need = SkillFor(prof, t);
                    // Counts every seen character skilled enough, whatever its level, so it can
                    // exceed Demand.
                    have[t] = seen.Count(c => { float v; return c.Skills.TryGetValue(prof, out v) && v >= need; });
                    float want = ShareOf(prof) * _store.Demand[t];
                    // Example: Demand 12 with a crafting share gives want 4, and one holder gives
                    // 1 - 1/4 = 0.75. Want is floored at 0.5, so for fishing at Demand 1 (want
                    // 0.25), no holder gives 1 and one holder gives 0. No demand gives 0.
                    scarcity[t] = _store.Demand[t] == 0 ? 0 : Mathf.Clamp01(1 - have[t] / Mathf.Max(0.5f, want));
                }
                _store.Table[prof] = scarcity;
                _store.Have[prof] = have;
            }

            // Set only after a full census. A census cut short by a restart leaves the old time,
            // so it is started again when due.
            _store.ComputedAt = TraderServer.Now;
            Save();
            Plugin.Log.LogInfo("Traders: profession census of " + seen.Count + " active characters; scarce: "
                + string.Join(", ", _store.Table.Where(kv => kv.Value.Any(v => v >= 0.5f)).Select(kv => kv.Key).ToArray()));
        }

        // ---- asking ----------------------------------------------------

        /// <summary>How scarce a profession is at the given tier, 0 (plenty) to
        /// 1 (not one character in reach).  A forced value wins.</summary>
        public static float Of(string prof, int tier)
        {
            if (_store == null) Load();
            if (string.IsNullOrEmpty(prof)) return 0;
            float f;
            // A tier-specific key "prof|tier" wins over the profession-wide key.
            if (_store.Forced.TryGetValue(prof + "|" + tier, out f) || _store.Forced.TryGetValue(prof, out f))
                return Mathf.Clamp01(f);
            float[] t;
            // An unknown profession, or a tier outside the table, reads as 0.
            if (!_store.Table.TryGetValue(prof, out t) || tier < 0 || tier >= t.Length) return 0;
            return t[tier];
        }

        public static void Force(string prof, int? tier, float? value)
        {
            if (_store == null) Load();
            // A null profession clears every forced value.
            if (prof == null) { _store.Forced.Clear(); Save(); return; }
            string key = tier.HasValue ? prof + "|" + tier.Value : prof;
            // A null value removes only this key. A tier key and the profession-wide key are
            // separate entries.
            if (value.HasValue) _store.Forced[key] = Mathf.Clamp01(value.Value); else _store.Forced.Remove(key);
            Save();
        }

        // ---- disk ------------------------------------------------------

        private static void Load()
        {
            // A missing or unreadable file starts an empty store, and its first recompute is due
            // at once.
            try { _store = AtomicFile.Load(FilePath, "TraderScarcity", s => JsonConvert.DeserializeObject<Store>(s)) ?? new Store(); }
            catch (Exception e) { Plugin.Log.LogWarning("Traders: could not read " + FilePath + ": " + e.Message); _store = new Store(); }
        }

        private static void Save()
        {
            // A failed write is only logged, and the table in memory stays.
            try { BackgroundWrite.Text(FilePath, JsonConvert.SerializeObject(_store, Formatting.Indented), "Traders scarcity"); }
            catch (Exception e) { Plugin.Log.LogWarning("Traders: could not save " + FilePath + ": " + e.Message); }
        }

        // ---- describing ------------------------------------------------

        public static object Describe()
        {
            if (_store == null) Load();
            return new
            {
                ComputedAt = _store.ComputedAt,
                Age = _store.ComputedAt > 0 ? TraderServer.Now - _store.ComputedAt : (long)-1,
                Active = _store.Active,
                Computing = Running,
                OfflineQueue = _pending != null ? _pending.Count : 0,
                Demand = _store.Demand,
                Forced = _store.Forced,
                // The scarcity per profession per tier, rounded to hundredths.
                Have = All.ToDictionary(p => p, p => Enumerable.Range(0, Zones.All.Length).Select(t => Mathf.Round(Of(p, t) * 100f) / 100f).ToArray()),
                Counted = _store.Have
            };
        }
    }
}
