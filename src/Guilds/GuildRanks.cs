using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValheimMMO.Guilds
{
    /// Ranks and their permissions: pure logic, no Unity and no IO.
    ///
    /// An ORDERED rank list, five default names, with a lower INDEX meaning a
    /// higher rank; the founder is rank 0 and always holds every permission.
    /// Permissions are a bitfield per rank.
    public static class GuildRanks
    {
        /// Hard caps.
        public const int MaxRanks = 9;
        public const int MinRanks = 2;
        public const int MaxRankName = 20;
        public const int MaxNote = 60;

        /// Names of the five ranks a guild starts with.
        public static readonly string[] DefaultNames = { "Guild Master", "Officer", "Veteran", "Member", "Initiate" };

        /// Preset permissions for the stock ladder, top rank to bottom. The
        /// founder is always 2047 (Normalize enforces it).
        public static int DefaultPerms(int index)
        {
            // 2047 has the eleven low bits set.
            if (index <= 0) return 2047;         // founder
            // Same bits as the founder, but Normalize pins only slot 0.
            if (index == 1) return 2047;
            if (index == 2) return 8;
            return 0;                            // members and below: nothing
        }

        /// Bring a (names, perms) pair to a saveable state: the stock five-rank
        /// ladder where none is set, at most MaxRanks ranks, one permission slot
        /// per rank, founder slot pinned. Returns whether anything changed.
        public static bool Normalize(List<string> names, ref List<int> perms)
        {
            bool fixed_ = false;
            // Mutates names in place; an empty list becomes the five stock ranks.
            if (names.Count == 0) { names.AddRange(DefaultNames); fixed_ = true; }
            // Trimming drops the lowest ranks. Member indices pointing past the new end are left
            // as they are.
            while (names.Count > MaxRanks) { names.RemoveAt(names.Count - 1); fixed_ = true; }
            // perms is passed by ref so a null list can be replaced.
            if (perms == null) { perms = new List<int>(); fixed_ = true; }
            // perms.Count is the index of the slot being added, so each new slot gets the preset
            // for its own position.
            while (perms.Count < names.Count) { perms.Add(DefaultPerms(perms.Count)); fixed_ = true; }
            if (perms.Count > names.Count) { perms.RemoveRange(names.Count, perms.Count - names.Count); fixed_ = true; }
            // names has at least one entry by now, so perms does too and index 0 exists.
            if (perms[0] != 2047) { perms[0] = 2047; fixed_ = true; }
            return fixed_;
        }

        /// Does `rank` hold `perm`? The founder (0) always does, whatever his
        /// list says. Out-of-range is false, never a throw.
        public static bool Has(IList<int> perms, int rank, GuildPerm perm)
        {
            // Checked before the null test, so rank 0 holds everything even with no perms list.
            if (rank == 0) return true;
            if (perms == null || rank < 0 || rank >= perms.Count) return false;
            // Every bit of perm must be set, so a combined flag needs all of its parts.
            return (perms[rank] & (int)perm) == (int)perm;
        }

        /// One rank name cleaned for display and storage: trimmed, MaxRankName
        /// characters, no double spaces, ASCII letters/digits/spaces/hyphen/
        /// apostrophe only so it can't carry rich-text tags into chat lines.
        /// Returns null when the name is unusable.
        public static string CleanName(string name)
        {
            string n = (name ?? "").Trim();
            // Length is measured after trimming. Double spaces reject the name rather than being
            // collapsed.
            if (n.Length < 1 || n.Length > MaxRankName || n.Contains("  ")) return null;
            foreach (char c in n)
            {
                // char.IsLetterOrDigit accepts any Unicode letter; the < 128 test limits it to
                // ASCII.
                if (char.IsLetterOrDigit(c) && c < 128) continue;
                if (c == ' ' || c == '\'' || c == '-') continue;
                return null;
            }
            return n;
        }

        /// A note cleaned to a single line of at most MaxNote chars, with
        /// control characters and rich-text brackets turned into spaces.
        public static string CleanNote(string text)
        {
            StringBuilder sb = new StringBuilder();
            // Control characters, newlines included, become spaces so the collapse below folds
            // them away.
            foreach (char c in text ?? "") sb.Append(char.IsControl(c) || c == '<' || c == '>' ? ' ' : c);
            string t = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            // The cut comes after collapsing; TrimEnd drops a space left at the cut. Null input
            // gives an empty string.
            return t.Length <= MaxNote ? t : t.Substring(0, MaxNote).TrimEnd();
        }

        /// Case-insensitive duplicate check, optionally skipping one index.
        public static bool NameTaken(IList<string> names, string name, int except = -1)
        {
            for (int i = 0; i < names.Count; i++)
            {
                // except lets a rank keep its own name, or change only its case, on rename.
                if (i == except) continue;
                if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// The old-index -> new-index translation table for a move, applied to
        /// anything parallel to the rank names (perms and every member rank).
        public static int[] MoveMap(int count, int from, int to)
        {
            // Example: count 5, from 1, to 3 gives order [0,2,3,1,4] and map [0,3,1,2,4]. to
            // indexes the list after removal.
            List<int> order = Enumerable.Range(0, count).ToList();
            order.RemoveAt(from);
            order.Insert(to, from);
            int[] map = new int[count];
            for (int n = 0; n < count; n++) map[order[n]] = n;
            return map;
        }

        /// Translation for an insert at `at`: everything at or past it shifts
        /// down one, the new slot at `at` has no old index.
        public static int[] InsertMap(int count, int at)
        {
            // Example: count 4, at 1 gives [0,2,3,4]; new slot 1 gets no source, so Remap fills
            // it.
            return Enumerable.Range(0, count).Select(i => i >= at ? i + 1 : i).ToArray();
        }

        /// Translation for a delete: everything past the slot shifts up, and
        /// the deleted slot maps to the rank that takes its place (the one
        /// above it when it was the last).
        public static int[] RemoveMap(int count, int at)
        {
            // Example: count 5, at 2 gives [0,1,2,2,3]; at 4 gives [0,1,2,3,3]. Members of the
            // deleted rank land on the rank taking its place. For perms, pass skip = at, or the
            // deleted rank's bits claim the shared slot first.
            return Enumerable.Range(0, count).Select(i => i == at ? at == count - 1 ? at - 1 : at : i > at ? i - 1 : i).ToArray();
        }

        /// Apply an index map to a list parallel to the rank names. Slots with
        /// no source entry (inserts) take `fill(newIndex)`; everything else
        /// follows map[old] -> new. `skip` drops one old element (the deleted rank).
        public static List<T> Remap<T>(IList<T> old, int[] map, int newCount, Func<int, T> fill, int skip = -1)
        {
            T[] result = new T[newCount];
            // Tracks filled slots because default(T) cannot mark one; when two old entries map to
            // one slot, the first wins.
            bool[] written = new bool[newCount];
            for (int i = 0; i < old.Count && i < map.Length; i++)
            {
                if (i == skip) continue;
                int j = map[i];
                if (j >= 0 && j < newCount && !written[j]) { result[j] = old[i]; written[j] = true; }
            }
            for (int k = 0; k < newCount; k++)
            {
                if (!written[k]) result[k] = fill(k);
            }
            return result.ToList();
        }

        /// A rank OUTRANKS another when its index is lower.
        public static bool Outranks(int actor, int target)
        {
            // Strict: equal ranks do not outrank each other.
            return actor < target;
        }
    }
}
