using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.Classes
{
    /// <summary>
    /// Local, short-lived buffs applied by abilities (Berserker Rage, Stand Firm, Galdr Focus, …).
    /// Keyed by name with a remaining duration; damage taken and damage dealt consult the
    /// multipliers every frame, so an expired buff costs nothing.
    /// </summary>
    public static class Buffs
    {
        // Ids are stable, lowercase, and shared with BuffDisplay -- change one and every other
        // player's client shows nothing for the buff, so never rename a published id without
        // keeping the old one understood.
        public enum Result
        {
            /// <summary>
            /// Applied means new or replacing, Refreshed means the same strength restarted a
            /// running timer, and AlreadyStronger means nothing changed.
            /// </summary>
            Applied,
            Refreshed,
            AlreadyStronger
        }

        public const string BattleCry = "battlecry";
        public const string HuntersFocus = "huntersfocus";
        public const string Evasion = "evasion";
        public const string StandFirm = "standfirm";
        public const string Bifrost = "bifrost";
        public const string RuneArmor = "runearmor";
        public const string Warding = "warding";
        public const string NornsBlessing = "nornsblessing";
        public const string BerserkerRage = "berserkerrage";
        public const string Avatar = "avatar";
        public const string LastStand = "laststand";
        public const string RuneOfMight = "runeofmight";
        public const string Ascendance = "ascendance";
        /// <summary>
        /// This id has no entry in BuffDisplay.All, so it is never published to other players.
        /// </summary>
        public const string ThirstingRune = "thirstingrune";

        public const string GuardianSpirit = "guardianspirit";
        public const string GaldrFocus = "galdrfocus";
        public const string ArcaneWard = "arcaneward";
        public const string RallyingCry = "rallyingcry";

        /// <summary>
        /// Holds the Time.time at which each buff ends. Entries are removed only by Clear, so
        /// expired ones stay and every reader must compare against the clock.
        /// </summary>
        private static readonly Dictionary<string, float> Expiry = new Dictionary<string, float>();

        // How hard each buff bites, as a fraction of its usual size. Everything defaults to
        // 1.0 so a spell cast at scroll quality (or by a caster without Intelligence) lands
        // exactly as it did before strength scaling existed.
        private static readonly Dictionary<string, float> Strength = new Dictionary<string, float>();

        // Which training level last wound each buff up -- shown on the indicator so the player can
        // tell a fresh Level 12 shout from a scroll cast, and so a stronger rank can be told apart
        // from a merely louder one being refreshed.
        private static readonly Dictionary<string, int> Ranks = new Dictionary<string, int>();

        /// <summary>
        /// Overwrites unconditionally, resetting strength to 1 and taking the executing rank, even
        /// over a stronger or higher-ranked buff still running.
        /// </summary>
        public static void Add(string id, float duration)
        {
            Expiry[id] = Time.time + duration;
            Strength[id] = 1f;
            Ranks[id] = Mathf.Max(1, AbilityRunner.ExecutingRank);
        }

        public static Result Offer(string id, float duration, float strength)
        {
            // Rank 0 means the executing ability's rank is used.
            return Offer(id, duration, strength, 0);
        }

        /// <summary>
        /// Like <see cref="OfferStrength"/>, but resolved by training rank first: a warrior who has
        /// trained their shout further gets the stronger version even when its strength is no
        /// higher, and a weaker rank never displaces one already running. Without a rank the
        /// executing ability's rank is used.
        /// </summary>
        public static Result Offer(string id, float duration, float strength, int rank)
        {
            if (rank <= 0) rank = Mathf.Max(1, AbilityRunner.ExecutingRank);
            int current = RankOf(id);

            // A lower rank loses, whatever its strength or duration.
            if (current > 0 && rank < current) return Result.AlreadyStronger;

            // A higher rank always replaces, even with lower strength or a shorter duration.
            if (current > 0 && rank > current)
            {
                Expiry[id] = Time.time + duration;
                Strength[id] = strength;
                Ranks[id] = rank;
                return Result.Applied;
            }

            // Same rank, or nothing running, is settled by strength. The rank is recorded only if
            // the offer took.
            Result result = OfferStrength(id, duration, strength);
            if (result != Result.AlreadyStronger) Ranks[id] = rank;
            return result;
        }

        /// <summary>The training level behind a buff currently running, or <c>0</c> for buffs
        /// that have worn off.</summary>
        public static int RankOf(string id)
        {
            if (!IsActive(id)) return 0;
            // A stored rank is clamped to at least 1, and a missing one reads as 1.
            return Ranks.TryGetValue(id, out int rank) ? Mathf.Max(1, rank) : 1;
        }

        /// <summary>Start a buff, or strengthen an existing one if this is the better version.
        /// A stronger one always starts; an equal one restarts the clock when it would last
        /// longer, so re-casting never lets the old timer run out underneath.</summary>
        private static Result OfferStrength(string id, float duration, float strength)
        {
            // This is zero when nothing is running, so any positive strength applies.
            float current = StrengthOf(id);
            // The 0.001 margin keeps float noise from counting as stronger.
            if (strength > current + 0.001f)
            {
                Expiry[id] = Time.time + duration;
                Strength[id] = strength;
                return Result.Applied;
            }

            // Equal strength restarts only when it beats the time left by more than half a second,
            // so a 10 s recast with 9.8 s left is refused. A weaker version never replaces,
            // however long it lasts.
            if (strength >= current - 0.001f && duration > Remaining(id) + 0.5f)
            {
                Expiry[id] = Time.time + duration;
                Strength[id] = strength;
                // Refreshed only when a buff was running; current is 0 otherwise.
                return current > 0 ? Result.Refreshed : Result.Applied;
            }

            return Result.AlreadyStronger;
        }

        public static float StrengthOf(string id)
        {
            if (!IsActive(id)) return 0f;
            // A missing strength reads as 1, the usual size.
            return Strength.TryGetValue(id, out float s) ? s : 1f;
        }

        public static bool IsActive(string id)
        {
            return Expiry.TryGetValue(id, out float end) && Time.time < end;
        }

        public static float Remaining(string id)
        {
            // Zero for unknown ids, and never negative.
            return Expiry.TryGetValue(id, out float end) ? Mathf.Max(0f, end - Time.time) : 0f;
        }

        /// <summary>
        /// The values are end times, not time left, and include expired entries. Enumerating this
        /// while Add or Offer writes would throw.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, float>> All => Expiry;

        /// <summary>Drops every buff.</summary>
        public static void Clear()
        {
            Expiry.Clear();
            Strength.Clear();
            Ranks.Clear();
        }

        /// <summary>
        /// Bank every running buff forward by seconds the world was asleep for.
        /// They all resolve against Time.time, so without this they would pause during
        /// sleep: a skill would not expire until the player is actually awake.
        /// </summary>
        public static void Elapse(float seconds)
        {
            // Zero or negative sleep leaves every buff unchanged.
            if (seconds <= 0f) return;
            // Snapshot the keys; writing to Expiry while enumerating it would throw.
            List<string> keys = new List<string>(Expiry.Keys);
            // Moves each end earlier: a buff ending at 120 with 30 s slept now ends at 90, so a
            // buff shorter than the sleep comes back expired.
            foreach (string key in keys) Expiry[key] -= seconds;
        }
    }
}
