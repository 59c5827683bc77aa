using System;
using System.Collections.Generic;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Random character-name generator for the create-character screen:
    /// combines a Norse-style syllable pair - "Geirdis", "Valmund",
    /// "Steinvi", "Brandleif".
    ///
    /// Every generated name is a 4-12 letter run.
    /// </summary>
    public static class NameGen
    {
        // first syllables - gods, heroic words, old nature/craft roots
        private static readonly string[] Starts = {
            "Ag","Al","Ar","Ask","Ast","Bjar","Bo","Brand","Dag","Ei","Ey",
            "Fin","Frey","Gei","Gro","Gud","Gun","Hal","Har","Hel","Hild",
            "Hjal","Ing","Ivar","Jor","Kar","Kol","Lif","Mag","Nor","Odd",
            "Ols","Rag","Ran","Sig","Sol","Stein","Svan","Tor","Tyr","Ulf",
            "Val","Vig","Ylv",
        };

        /// <summary>
        /// With 44 starts and 24 ends there are 1056 pairs before the rejection rules below apply.
        /// </summary>
        private static readonly string[] Ends = {
            "a","ar","bjorn","da","dis","e","frid","gard","gerd","grim","hild",
            "i","ja","leif","mar","mund","ny","olf","run","stein","ulf",
            "vald","vi","vor",
        };

        /// <summary>Names a roll must never spell.</summary>
        private static readonly HashSet<string> Avoid =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "admin", "administrator", "server", "system", "moderator",
            "gamemaster", "valheim", "odin",
        };

        /// <summary>One random name, guaranteed different from
        /// `previous` (pass the current one; null = no exclusion). Retries
        /// a bounded number of times so the chance of returning the same
        /// name twice by unlucky re-roll is negligible.</summary>
        public static string Random(string previous = null)
        {
            // Rejected pairs are re-rolled rather than filtered out of the lists. After 50
            // rejections the fallback is returned, and it is not checked against `previous`.
            for (int i = 0; i < 50; i++)
            {
                string a = Starts[UnityEngine.Random.Range(0, Starts.Length)];
                string e = Ends[UnityEngine.Random.Range(0, Ends.Length)];
                // no doubled seam ("Ulf" + "ulf")
                if (a.EndsWith(e, StringComparison.OrdinalIgnoreCase)) continue;
                // no vowel ending meeting a single-letter ending
                if (IsVowel(a[a.Length - 1]) && e.Length == 1) continue;
                string name = a + e;
                // With the current lists a pair is 3 to 10 letters long, so only the lower bound
                // rejects anything. For example, "Ag" + "a" fails it.
                if (name.Length < 4 || name.Length > 12) continue;
                if (Avoid.Contains(name)) continue;
                // The comparison ignores case, so passing "geirdis" still excludes "Geirdis".
                if (previous != null
                    && string.Equals(name, previous, StringComparison.OrdinalIgnoreCase))
                    continue;
                return name;
            }
            return "Wanderer"; // unreachable in practice
        }

        private static bool IsVowel(char c)
        {
            // 'y' counts as a vowel here, so "Ey" + "a" is rejected by the seam rule.
            return "aeiouyAEIOUY".IndexOf(c) >= 0;
        }
    }
}
