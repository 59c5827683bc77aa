/*
 * Plain data classes for each mentor's mark ledger, kept together in a store's list of records.
 */
using System.Collections.Generic;

namespace ValheimMMO.Mentor
{
    /// <summary>One mentor's ledger.</summary>
    public class MentorRec
    {
        public string Name;
        public int Marks;
        public long Lifetime;
        public int Day;
        public int EarnedToday;
        /// <summary>
        /// Pair keys ignore case, like the client's mentor name set.
        /// </summary>
        public Dictionary<string, int> Pairs = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        public List<string> Credited = new List<string>();
        public int Sales;
    }

    public class MentorStore
    {
        public List<MentorRec> Records = new List<MentorRec>();
    }
}
