using System;
using System.Collections.Generic;

// Token-bucket rate limiting on character saves: each character holds a balance per kind of
// gain (levels, gold, epic-or-better items, rare-or-better items), lazily refilled
// (+1 per 60s up to 1 = one burst) and charged a fraction of each burst on every save.
// Balances live only in memory, so a server restart starts every character back at a full bank.
namespace ValheimMMO.Server
{
    public class SaveBucket
    {
        public const float RefillSeconds = 60f;
        public const int   LevelBurst    = 2;   // uplift per save is capped at LevelBurst levels.
        public const int   EpicBurst     = 2;   // NEW epic-or-better items per save is capped at EpicBurst.
        public const int   RareBurst     = 4;   // NEW rare-or-better items per save is capped at RareBurst.

        /// <summary>
        /// Names differing only in case share one bucket.
        /// </summary>
        private static readonly Dictionary<string, SaveBucket> ByCharacter =
            new Dictionary<string, SaveBucket>(StringComparer.OrdinalIgnoreCase);

        public static SaveBucket For(string name)
        {
            lock (ByCharacter)
            {
                if (!ByCharacter.TryGetValue(name, out var b))
                    ByCharacter[name] = b = new SaveBucket();
                return b;
            }
        }

        public double Levels = 1, Gold = 1, Epics = 1, Rares = 1;   // current balance, 0..1 each
        private float  _stamp = -1;   // clock time of last refill

        // Refill by elapsed time, then clear the per-save usage counters ready to Note().
        public void Refill(float now)
        {
            // The first call only sets the stamp and adds nothing. If the clock has not advanced,
            // nothing is added either, but the stamp still moves to now.
            if (_stamp >= 0 && now > _stamp)
            {
                // A fraction of a full burst, e.g. 30s elapsed gives 0.5, so Levels 0 → 0.5 →
                // AllowedLevels 1.
                var d = (now - _stamp) / RefillSeconds;
                Levels = Math.Min(1, Levels + d);
                Gold   = Math.Min(1, Gold   + d);
                Epics  = Math.Min(1, Epics  + d);
                Rares  = Math.Min(1, Rares  + d);
            }
            _stamp = now;
            // Any staged charge not yet committed is dropped, so Note must come after Refill and
            // before Commit.
            _useLevels = _useGold = _useEpics = _useRares = 0;
        }

        // Balance expressed as an absolute per-save allowance.
        public int  AllowedLevels => (int)Math.Floor(Levels * LevelBurst + 1e-6);
        /// <summary>
        /// 1e-6 absorbs float round-off so that e.g. 0.4999999*2 still allows 1.
        /// </summary>
        public int  AllowedEpics  => (int)Math.Floor(Epics  * EpicBurst  + 1e-6);
        public int  AllowedRares  => (int)Math.Floor(Rares  * RareBurst  + 1e-6);
        public long AllowedGold(long burst) => (long)Math.Floor(Gold * burst);
        // After the caller decides what the save cost, Note() stages it; Commit() applies it
        // to the balance.
        public void Note(int levels, long gold, long goldBurst, int epics, int rares)
        {
            _useLevels = Math.Max(0, levels) / (double)LevelBurst;
            // A goldBurst of zero or less charges nothing, avoiding division by zero.
            _useGold   = goldBurst > 0 ? Math.Max(0L, gold) / (double)goldBurst : 0;
            _useEpics  = Math.Max(0, epics)  / (double)EpicBurst;
            _useRares  = Math.Max(0, rares)  / (double)RareBurst;
        }
        public void Commit()
        {
            // An overspend floors the balance at 0 rather than going negative.
            Levels = Math.Max(0, Levels - _useLevels);
            Gold   = Math.Max(0, Gold   - _useGold);
            Epics  = Math.Max(0, Epics  - _useEpics);
            Rares  = Math.Max(0, Rares  - _useRares);
            _useLevels = _useGold = _useEpics = _useRares = 0;
        }

        // how much this save charged each kind of bucket (see Refill)
        private double _useLevels, _useGold, _useEpics, _useRares;
    }
}
