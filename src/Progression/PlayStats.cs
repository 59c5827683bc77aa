using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Progression
{
    /// <summary>
    /// The play record ("history") on the character panel: time played, the distance covered on foot, riding
    /// and sailing, raids cleared, and a two-week record with one row per day (level and kills).
    ///
    /// Kept per character, in the character's custom data, and written with the character's own save.
    /// Version bumps whenever the record changes.
    /// </summary>
    [HarmonyPatch]
    public static class PlayStats
    {
        /// <summary>
        /// Renaming this key leaves every existing record unread.
        /// </summary>
        public const string Key = "ValheimMMO.PlayStats";
        public const int Days = 14;

        /// <summary>One day's figures: the highest level reached, and the kill counter at the day's start (k0) and
        /// latest sample (k1). The day's kills are derived from the pair.</summary>
        public sealed class Day
        {
            /// <summary>
            /// The JSON is written from these field names, so renaming them loses saved values.
            /// </summary>
            public int lv;
            public long k0, k1;
            /// <summary>
            /// Clamped at 0 so a counter that dropped below k0 never shows negative kills.
            /// </summary>
            [JsonIgnore] public long Kills => Math.Max(0L, k1 - k0);
        }

        public sealed class State
        {
            public double played;                              // seconds actually played (dead time doesn't count)
            public double foot, ride, sail;                    // meters covered on foot, riding and sailing
            public long raids;                                 // raids cleared
            public long since;                                 // unix seconds: when the record began (the card says "since")
            public Dictionary<string, Day> days = new Dictionary<string, Day>();   // local dates, two weeks back
        }

        public const float SaveEvery = 30f;
        private const float SampleEvery = 1f;
        /// <summary>
        /// Meters per one-second sample; at or above this a step is not counted.
        /// </summary>
        private const float MaxStep = 40f;

        private static Player _for;
        private static State _state;
        private static bool _dirty;
        private static float _nextSample, _nextSave;
        private static Vector3 _last;
        private static bool _hasLast;

        /// <summary>
        /// Bumped on every change of the record, so a reader can tell when to redraw.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>This character's record, read from its custom data once and kept while it's the same player.</summary>
        public static State Of(Player p)
        {
            // A throwaway record, never cached or saved.
            if (p == null) return new State();
            if (_for == p && _state != null) return _state;
            // Write the previous character's pending changes to that character before switching.
            Flush();
            _for = p;
            _state = null;
            // Without this, the first step would measure from the previous character's last
            // position.
            _hasLast = false;
            if (p.m_customData.TryGetValue(Key, out string raw))
            {
                try { _state = JsonConvert.DeserializeObject<State>(raw); }
                catch (Exception) { /* a mangled record reads as a fresh one */ }
            }
            if (_state == null) _state = new State { since = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            // A stored record with "days": null would otherwise fail on the first lookup.
            if (_state.days == null) _state.days = new Dictionary<string, Day>();
            return _state;
        }

        /// <summary>
        /// Local date in invariant culture: the keys stay yyyy-MM-dd, which sorts ordinally by
        /// date.
        /// </summary>
        public static string Today => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>The last fourteen days, oldest first: a day without a record has a null row.</summary>
        public static List<KeyValuePair<DateTime, Day>> Recent(Player p)
        {
            var s = Of(p);
            var rows = new List<KeyValuePair<DateTime, Day>>();
            var base_ = DateTime.Now.Date;
            // i runs 13..0, giving today-13 first and today last.
            for (int i = Days - 1; i >= 0; i--)
            {
                var d = base_.AddDays(-i);
                s.days.TryGetValue(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), out var row);
                rows.Add(new KeyValuePair<DateTime, Day>(d, row));
            }
            return rows;
        }

        /// <summary>Client tick: the walk is measured between samples, once a second, and the record is written
        /// to the character every 30 s while it changed.</summary>
        public static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null) { Flush(); _for = null; _state = null; return; }
            var s = Of(p);
            // Each frame adds at most 1 s.
            if (!p.IsDead()) s.played += Math.Min(Time.deltaTime, 1f);          // a first frame mustn't count the whole loading screen
            if (Time.time >= _nextSample) { _nextSample = Time.time + SampleEvery; Sample(p, s); }
            // _nextSave starts at 0, so the first change is written at once; after that at most
            // every 30 s.
            if (_dirty && Time.time >= _nextSave) Save();
        }

        private static void Sample(Player p, State s)
        {
            Vector3 pos = p.transform.position;
            // Dead or teleporting samples count nothing but still move _last, so the jump isn't
            // counted on the next sample.
            if (_hasLast && !p.IsDead() && !p.IsTeleporting())
            {
                var step = pos - _last;
                step.y = 0;                                      // climbing isn't covering ground
                float m = step.magnitude;
                // under 0.2 m/s is standing still; past 40 in a second is a teleport or a respawn,
                // and must not read as a march
                if (m > 0.2f && m < MaxStep)
                {
                    // Ship checked first: riding or walking on a ship counts as sailing.
                    if (p.IsAttachedToShip() || p.GetStandingOnShip() != null) s.sail += m;
                    else if (p.IsRiding()) s.ride += m;
                    else s.foot += m;
                    Version++;
                }
            }
            _last = pos;
            _hasLast = true;
            // Read on every sample, so crossing midnight starts a new row.
            var date = Today;
            long counter = Achievements.Counter(p, "kills");
            int level = Core.ProgressionData.Get(p).Level;
            if (!s.days.TryGetValue(date, out var row))
                { s.days[date] = new Day { lv = level, k0 = counter, k1 = counter }; Prune(s); Version++; }
            else if (row.k1 != counter || row.lv < level)
            {
                // a counter lower than the day's start restarts the pair
                if (counter < row.k0) row.k0 = counter;
                // A new day's row starts with k0 = k1, so it opens with zero kills.
                row.k1 = counter;
                row.lv = Math.Max(row.lv, level);
                Version++;
            }
            // Set on every sample, changed or not, so the record is written every 30 s while a
            // player is loaded.
            _dirty = true;
        }

        private static void Prune(State s)
        {
            // Today-13, the oldest row Recent shows. Ordinal comparison works because the keys are
            // yyyy-MM-dd.
            var oldest = DateTime.Now.Date.AddDays(-(Days - 1)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A copy of the keys, since removing while enumerating the dictionary would throw.
            foreach (var key in new List<string>(s.days.Keys))
                if (string.CompareOrdinal(key, oldest) < 0) s.days.Remove(key);
        }

        /// <summary>Counts a raid cleared by the local player.</summary>
        public static void OnRaidCleared(Player p, string raidId)
        {
            // Only the local player's record is kept here.
            if (p == null || p != Player.m_localPlayer) return;
            Of(p).raids++;
            _dirty = true;
            Version++;
            Plugin.Log.LogInfo("PlayStats: raid " + raidId + " cleared (" + _state.raids + " in all)");
        }

        private static void Save()
        {
            // Set even when nothing is written, so tries stay 30 s apart.
            _nextSave = Time.time + SaveEvery;
            if (_for == null || _state == null) return;
            _dirty = false;
            _for.m_customData[Key] = JsonConvert.SerializeObject(_state);
        }

        public static void Flush()
        {
            if (_dirty && _for != null && _state != null) Save();
        }

        /// <summary>Player.Save() is the game's own save for this character. Writing here means a character can
        /// never be saved without its history.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Save)), HarmonyPrefix]
        private static void Player_Save(Player __instance)
        {
            // A prefix, so the record is in custom data before the game writes the character. Only
            // the player this record belongs to is touched.
            if (__instance == null || __instance != _for || !_dirty || _state == null) return;
            _dirty = false;
            __instance.m_customData[Key] = JsonConvert.SerializeObject(_state);
        }

        /// <summary>Clears this character's record and starts a new one.</summary>
        public static void Reset(Player p)
        {
            if (p == null) return;
            // Removed first, or Of would reload the old record.
            p.m_customData.Remove(Key);
            _for = null;
            _state = null;
            // Cleared so nothing pending is written back over the new record. The new one is saved
            // once a sample marks it dirty.
            _dirty = false;
            Of(p);
            Version++;
        }
    }
}
