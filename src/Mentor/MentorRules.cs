/*
 * Decides whether a quest turn-in earns a mentor marks, using only the facts and limits in Input,
 * with no game or network calls. Decide checks its conditions in a fixed order and returns at the
 * first one that fails, so Why names only one cause. When all pass, PairMarks thins the reward by
 * how many quests the pair has done today, and the remaining daily allowance caps it. Helpers also
 * turn Unix time into day numbers and look up the fixed vendor stock by id.
 */
using System;

namespace ValheimMMO.Mentor
{
    /// <summary>Pure rules for the mentor reward.</summary>
    public static class MentorRules
    {
        public class Input
        {
            public bool SameAccount, SameDiscord;
            public bool PartyTogether = true;
            public bool AlreadyCredited;
            public bool MenteeXpGrew = true;
            public bool MentorActive = true;

            public int MentorLevel, MenteeLevel, SyncedLevel;
            public float ActiveSeconds, Distance, SecondsSinceMentorHit;
            public int EarnedToday, PairQuestsToday;

            /// <summary>
            /// Default limits: a 5-level gap, 10 marks a day, and 5 full-rate quests per pair, then
            /// every 3rd one.
            /// </summary>
            public int MinGap = 5, DailyCap = 10;
            public int PairFull = 5, PairEvery = 3;
            public float ActiveNeeded = 300f, Range = 60f, HitWindow = 600f;
        }

        public class Result
        {
            public int Marks;
            public string Why = "";
            /// <summary>
            /// Refusals carry 0 marks and a reason, so Ok is false for every refusal.
            /// </summary>
            public bool Ok => Marks > 0;
        }

        public static Result Decide(Input i)
        {
            if (!i.MentorActive) return No("no mentor reason is active");
            if (!i.PartyTogether) return No("not in the same party");
            if (i.AlreadyCredited) return No("this quest already counted today");
            if (i.SameAccount) return No("same account");
            if (i.SameDiscord) return No("same Discord link");
            // Example: a mentor at 20 and a mentee at 16 give 4 < 5, so the award is refused.
            if (i.MentorLevel - i.MenteeLevel < i.MinGap) return No("the gap is under " + i.MinGap + " levels");
            // The mentee's level must be at or below SyncedLevel.
            if (i.MenteeLevel > i.SyncedLevel) return No("the friend is above the band the mentor is synced to");
            if (i.ActiveSeconds < i.ActiveNeeded) return No("the mentor has not been active long enough");
            if (i.Distance > i.Range) return No("too far apart");
            if (i.SecondsSinceMentorHit > i.HitWindow) return No("the mentor took no part");
            if (!i.MenteeXpGrew) return No("the friend's experience has not grown");
            if (i.EarnedToday >= i.DailyCap) return No("the daily cap is reached");

            // The count includes the current quest. With 4 earlier pair quests today, this is
            // quest 5, which still earns a mark by default.
            int marks = PairMarks(i.PairQuestsToday + 1, i.PairFull, i.PairEvery);
            if (marks <= 0) return No("the pair has done many quests today");
            // PairMarks yields only 0 or 1, and at least 1 mark of allowance remains at this
            // point, so a granted award is 1 mark.
            return new Result { Marks = Math.Min(marks, i.DailyCap - i.EarnedToday) };
        }

        private static Result No(string why) => new Result { Why = why };

        /// <summary>The first pairFull quests of a pair each earn a mark, then one every pairEvery-th.</summary>
        public static int PairMarks(int questNumber, int pairFull, int pairEvery)
        {
            // With the defaults 5 and 3, quests 1 to 5 earn 1 each. Quests 6 and 7 earn 0
            // (remainders 1 and 2), and quests 8 and 11 earn 1. A pairFull below 1 counts as 1
            // here, but the raw value is used in the subtraction below. A pairEvery below 2 is
            // raised to 2.
            if (questNumber <= Math.Max(1, pairFull)) return 1;
            int every = Math.Max(2, pairEvery);
            return (questNumber - pairFull) % every == 0 ? 1 : 0;
        }

        /// <summary>Days since the Unix epoch, in UTC.</summary>
        public static int DayOf(long unixSeconds) => (int)(unixSeconds / 86400L);

        // --- Mentor's vendor ---------------------------------------------------------------

        public class Wares
        {
            public string Id, Prefab, Label;
            public int Count, Price;
            public Wares(string id, string prefab, string label, int count, int price)
            { Id = id; Prefab = prefab; Label = label; Count = count; Price = price; }
        }

        /// <summary>What the mentor's vendor sells for marks.</summary>
        public static readonly Wares[] Stock =
        {
            new Wares("jam",         "QueensJam",      "Queen's Jam",            5, 3),
            new Wares("deermeat",    "CookedDeerMeat", "Cooked deer meat",       5, 2),
            new Wares("meat",        "CookedMeat",     "Cooked meat",            5, 2),
            new Wares("honey",       "Honey",          "Honey",                 10, 2),
            new Wares("minorhealth", "MeadHealthMinor", "Minor healing mead",     3, 4),
            new Wares("minorstamina","MeadStaminaMinor", "Minor stamina mead",    3, 4),
            new Wares("trophydeer",  "TrophyDeer",     "Deer trophy",            1, 6),
            new Wares("trophyboar",  "TrophyBoar",     "Boar trophy",            1, 6),
        };

        public static Wares Find(string id)
        {
            // A linear, case-sensitive scan of Stock; it returns null for an unknown id.
            foreach (var w in Stock) if (w.Id == id) return w;
            return null;
        }
    }
}
