using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.Classes
{
    /// <summary>Thul's seals, encoded in the aura records.
    /// Night's Verse and Thul's Pole shrink what the marked one deals; Outlawry
    /// and the Pole raise party damage on the marked.</summary>
    public static class ThulMarks
    {
        public const string Outlawry = "thul_outlawry";
        public const string NightVerse = "thul_night";
        public const string NithingPole = "thul_pole";  // +5% taken, -10% dealt

        public const float OutlawryBonus = 0.04f;
        public const float PoleTaken = 1.05f;
        public const float PoleDealt = 0.90f;

        // The local player's own outlaw mark.
        private static Character _outlaw;
        private static float _outlawUntil;

        // Decoded records per character, briefly reused.
        private static readonly Dictionary<int, Cached> Cache = new Dictionary<int, Cached>();

        private static List<Auras.Entry> Published(Character c)
        {
            // Players never carry records here, so both queries return their neutral values for
            // them.
            if (c == null || c is Player) return null;
            int k = c.GetInstanceID();
            // Decoded records are reused for a quarter second per instance. Marks placed within
            // that time show up late.
            if (Cache.TryGetValue(k, out Cached hit) && Time.time - hit.At < 0.25f) return hit.List;
            // Past 256 characters the whole cache is dropped rather than trimmed.
            if (Cache.Count > 256) Cache.Clear();
            List<Auras.Entry> list = Auras.Decode(c);
            Cache[k] = new Cached { At = Time.time, List = list };
            return list;
        }

        /// <summary>The sum of OTHER people's marks on this character.
        /// Each mark counts once.</summary>
        public static float PartyDamageBonus(Character target)
        {
            List<Auras.Entry> reaching = Published(target);
            if (reaching == null || reaching.Count == 0) return 0f;
            float bonus = 0f;
            bool outlawry = false, pole = false;
            foreach (Auras.Entry e in reaching)
            {
                if (Mine(e)) continue;
                // Each mark counts once, however many others placed it. Outlawry plus the Pole
                // gives 0.04 + 0.05 = 0.09.
                if (e.Id == Outlawry && !outlawry) { outlawry = true; bonus += OutlawryBonus; }
                else if (e.Id == NithingPole && !pole) { pole = true; bonus += PoleTaken - 1f; }
            }
            return bonus;
        }

        private static bool Mine(Auras.Entry e)
        {
            // Entries with no caster are treated as other people's and count.
            return Player.m_localPlayer != null && !e.Caster.IsNone() &&
                   e.Caster == Player.m_localPlayer.GetZDOID();
        }

        /// <summary>The multiplier on what `attacker` deals here (Night's Verse, the Pole),
        /// from other people's marks only.</summary>
        public static float PartyDealtFactor(Character attacker)
        {
            List<Auras.Entry> reaching = Published(attacker);
            if (reaching == null || reaching.Count == 0) return 1f;

            float night = 1f, pole = 1f;
            foreach (Auras.Entry e in reaching)
            {
                if (Mine(e)) continue;
                // Rank is clamped into the table, so ranks below 1 use the first entry and ranks
                // above 3 use the last. Only the strongest Night applies.
                if (e.Id == NightVerse) night = Mathf.Min(night, 1f - ThulVerses.NightPct[Mathf.Clamp(e.Rank - 1, 0, 2)] / 100f);
                else if (e.Id == NithingPole) pole = PoleDealt;
            }
            return night * pole;
        }

        public static void SetOutlaw(Character c, float seconds)
        {
            _outlaw = c;
            _outlawUntil = Time.time + seconds;
        }

        public static bool IsOutlawedByMe(Character c)
        {
            // Only one outlaw is tracked at a time. A new SetOutlaw replaces the old one, and the
            // mark lapses once its time runs out.
            return c != null && c == _outlaw && Time.time < _outlawUntil;
        }

        private sealed class Cached { public float At; public List<Auras.Entry> List; }
    }
}
