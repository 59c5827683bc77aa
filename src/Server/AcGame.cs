using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimMMO.Server
{
    /// <summary>
    /// Verdicts about a damage number and about melee reach.
    /// A hit is checked against a ceiling derived from the player's level; DPS sums damage
    /// over a window and is checked against window x dps + one burst hit.
    /// </summary>
    public static class AcDamage
    {
        /// <summary>Levels added to the player's own before the band lookup.</summary>
        public const int LevelSlack = 3;
        public const float RarityHeadroom = 1.6f;

        public const float DefaultHitFactor = 100f;
        public const float DefaultDpsFactor = 6f;
        public const float DefaultWindow = 20f;
        public const float WindowBurst = 1f;
        public const float AbsurdFactor = 5f;
        public const float AbsurdHit = 1e6f;
        public const float BackstabLegitMax = 10f;

        /// <summary>Weapon damage by the player's level: <c>[band level, weapon damage]</c>,
        /// low to high.</summary>
        public static readonly int[] BandFrom = { 1, 10, 20, 29, 45, 52 };
        public static readonly float[] BandWeapon = { 50f, 80f, 110f, 170f, 200f, 230f };

        /// <summary>
        /// The weapon damage of the band a few levels above the player's own.
        /// </summary>
        public static float WeaponRef(int level)
        {
            // Levels below 1 count as 1 before the slack. Level 0 gives eff 4, which is band 50;
            // level 7 gives eff 10, which is band 80.
            int eff = Math.Max(1, level) + LevelSlack;
            float w = BandWeapon[0];
            // No break, so the last band whose start eff reaches wins. BandFrom has to stay
            // ascending and the same length as BandWeapon.
            for (int i = 0; i < BandFrom.Length; i++)
                if (eff >= BandFrom[i]) w = BandWeapon[i];
            return w;
        }

        public static float Reference(int level, float tierWeapon = 0f)
        {
            // A NaN tier weapon is ignored, and so is a value below the level band. The reference
            // never drops under the band.
            return Math.Max(WeaponRef(level), float.IsNaN(tierWeapon) ? 0f : tierWeapon);
        }

        public static float HitCeiling(int level, float factor = DefaultHitFactor, float tierWeapon = 0f)
        {
            // For level 7 with defaults, 80 x 1.6 x 100 = 12800. A factor below 1 is raised to 1.
            return Reference(level, tierWeapon) * RarityHeadroom * Math.Max(1f, factor);
        }

        public static float DpsCeiling(int level, float factor = DefaultDpsFactor, float tierWeapon = 0f)
        {
            // For level 7 with defaults, 80 x 1.6 x 6 = 768 per second.
            return Reference(level, tierWeapon) * RarityHeadroom * Math.Max(1f, factor);
        }

        public static float WindowCeiling(int level, float window, float dpsFactor = DefaultDpsFactor,
            float hitFactor = DefaultHitFactor, float tierWeapon = 0f)
        {
            // Sustained damage over the window plus one full hit. For level 7 over 20 s, 768 x 20
            // + 12800 x 1 = 28160. A window under 1 s counts as 1 s.
            return DpsCeiling(level, dpsFactor, tierWeapon) * Math.Max(1f, window)
                + HitCeiling(level, hitFactor, tierWeapon) * WindowBurst;
        }

        public enum Verdict { Ok, OverCeiling, Absurd }

        public static Verdict JudgeHit(float damage, float ceiling)
        {
            // NaN, infinite or negative damage can't come from a legitimate hit, so it is Absurd
            // before any ceiling test.
            if (float.IsNaN(damage) || float.IsInfinity(damage) || damage < 0f) return Verdict.Absurd;
            // A fixed absolute limit plus five times the ceiling. At a ceiling of 12800, anything
            // above 64000 is Absurd rather than OverCeiling.
            if (damage > AbsurdHit || damage > ceiling * AbsurdFactor) return Verdict.Absurd;
            return damage > ceiling ? Verdict.OverCeiling : Verdict.Ok;
        }

        /// <summary>
        /// Backstab bonus ceiling: above one and a half times the legitimate maximum there is
        /// no legitimate multiplier.
        /// </summary>
        public static bool BackstabImpossible(float bonus, float legitMax)
        {
            // legitMax never lowers the limit below 10, so the smallest cutoff is 15. With
            // legitMax 20 the cutoff is 30.
            return float.IsNaN(bonus) || float.IsInfinity(bonus)
                || bonus > Math.Max(legitMax, BackstabLegitMax) * 1.5f;
        }

        public const float DefaultMeleeReach = 20f;
        public const float MoveReachBonus = 20f;

        /// <summary>A target counts if part of it -- its radius -- is inside reach; a recent
        /// move adds a bonus.</summary>
        public static bool OutOfReach(float distance, bool melee, bool movedRecently,
            float reach = DefaultMeleeReach, float targetRadius = 0f)
        {
            // Only melee is judged for reach. Ranged attacks are never out of reach.
            if (!melee) return false;
            // Reach 20, a radius of 2 and a recent move give 42. A NaN or negative radius adds
            // nothing.
            return distance > reach + (float.IsNaN(targetRadius) ? 0f : Math.Max(0f, targetRadius))
                + (movedRecently ? MoveReachBonus : 0f);
        }
    }

    /// <summary>
    /// How hard an attestation report is rated: unambiguous evidence, otherwise low when
    /// only the game's own files are involved and high when not.
    /// </summary>
    public static class AcAttestation
    {
        public static AcSeverity Severity(bool unambiguous, bool onlyGameFiles)
        {
            if (unambiguous) return AcSeverity.Unambiguous;
            return onlyGameFiles ? AcSeverity.Low : AcSeverity.High;
        }
    }

    /// <summary>
    /// The grace period right after a join, during which a character is not judged.
    /// </summary>
    public static class AcJoin
    {
        public const float GraceSeconds = 10f;

        /// <summary>
        /// Strictly under 10 s counts as joining, so at exactly 10 s the character is judged.
        /// </summary>
        public static bool Joining(float firstLook, float now) =>
            now - firstLook < GraceSeconds;
    }

    /// <summary>
    /// Damage summed over a sliding window.
    /// </summary>
    public sealed class AcDpsMeter
    {
        readonly Queue<KeyValuePair<double, float>> _hits = new Queue<KeyValuePair<double, float>>();
        double _sum;

        public double LastAt { get; private set; }

        public double Add(double now, float damage, float window)
        {
            // Expired hits are dropped first, so the returned sum only covers the window ending
            // now.
            Trim(now, window);
            // Zero, negative and non-finite damage are not stored, but they still move LastAt.
            if (damage > 0f && !float.IsInfinity(damage) && !float.IsNaN(damage))
            {
                _hits.Enqueue(new KeyValuePair<double, float>(now, damage));
                _sum += damage;
            }
            LastAt = now;
            return _sum;
        }

        public double Sum(double now, float window)
        {
            Trim(now, window);
            return _sum;
        }

        void Trim(double now, float window)
        {
            // A hit exactly window seconds old still counts; only older ones are dropped.
            while (_hits.Count > 0 && now - _hits.Peek().Key > window)
                _sum -= _hits.Dequeue().Value;
            // With no hits left the sum is zeroed outright, so add and subtract rounding can't
            // leave a residue.
            if (_hits.Count == 0) _sum = 0;
        }
    }

    /// <summary>
    /// How long a character has stayed high above the surface without descending.
    /// </summary>
    public sealed class AcHover
    {
        public const float DefaultHeight = 12f;
        public const float DefaultSeconds = 12f;
        public const float DescendReset = -0.8f;

        public float Seconds;
        public bool Reported;
        float _lastY;
        bool _have;

        /// <summary>One sample: the y, the surface under them, and whether the character is
        /// exempt. True once, when the report is -- later samples stay quiet until the
        /// character comes down.</summary>
        public bool Step(float dt, float y, float surface, bool exempt,
            float minHeight = DefaultHeight, float limitSeconds = DefaultSeconds)
        {
            // Vertical speed uses the previous y. It has to be computed before _lastY is
            // overwritten.
            float vy = _have && dt > 0f ? (y - _lastY) / dt : 0f;
            _lastY = y;
            bool wasHaving = _have;
            _have = true;
            // The first sample, an exempt character, a zero, negative or over-5-second gap, and an
            // unknown surface all restart the count. Reported is kept, so these cannot re-arm the
            // report.
            if (exempt || !wasHaving || dt <= 0f || dt > 5f || float.IsNaN(surface))
            {
                Seconds = 0f;
                return false;
            }
            // Only coming low or descending faster than 0.8 per second re-arms the report.
            if (y - surface < minHeight || vy < DescendReset)
            {
                Seconds = 0f;
                Reported = false;
                return false;
            }
            Seconds += dt;
            // The report fires once when the limit is first reached, then stays quiet until
            // re-armed.
            if (Seconds < limitSeconds || Reported) return false;
            Reported = true;
            return true;
        }
    }

    /// <summary>
    /// The clock of one character's movement reports: the distance and time since the last
    /// sample. After a stall of unchanged positions while moving, the step is credited with
    /// the time since the last change, capped.
    /// </summary>
    public sealed class AcMoveClock
    {
        public const float MaxCredit = 6f;
        public const float MovingSpeed = 3f;
        public const float SamePosition = 0.05f;

        double _lastReal;
        double _anchorReal;
        float _x, _z;
        float _prevSpeed;
        int _unchanged;
        bool _have;

        public struct Step
        {
            public bool First, Unchanged;
            /// <summary>The step was credited with the stalled time.</summary>
            public bool Stalled;
            public float Dist, Seconds;
        }

        public Step Sample(double real, float x, float z)
        {
            if (!_have)
            {
                _have = true;
                _lastReal = _anchorReal = real;
                _x = x;
                _z = z;
                return new Step { First = true };
            }
            // A clock going backwards gives 0 rather than a negative interval.
            float dt = (float)Math.Max(0.0, real - _lastReal);
            _lastReal = real;
            float dx = x - _x, dz = z - _z;
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);
            // Unchanged samples leave _anchorReal and _prevSpeed alone. The anchor stays at the
            // time of the last real position change.
            if (dist < SamePosition)
            {
                _unchanged++;
                return new Step { Unchanged = true, Seconds = dt };
            }
            float seconds = dt;
            bool stalledStep = false;
            // Credit is given only when the stall followed a step at 3 or more per second, so a
            // standing character earns none.
            if (_unchanged > 0 && _prevSpeed >= MovingSpeed)
            {
                // Positions frozen for 4 s after running, then a 0.5 s sample, give a credit of
                // 4.5 s. The catch-up distance is spread over the stall, capped at 6 s.
                float credit = Math.Min((float)(real - _anchorReal), MaxCredit);
                // The credit must beat the plain interval by more than 0.25 s, or the plain
                // interval is kept.
                if (credit > dt + 0.25f)
                {
                    seconds = credit;
                    stalledStep = true;
                }
            }
            // Speed over a near-zero interval is treated as 0 instead of dividing by it.
            _prevSpeed = seconds > 0.01f ? dist / seconds : 0f;
            _anchorReal = real;
            _unchanged = 0;
            _x = x;
            _z = z;
            return new Step { Dist = dist, Seconds = seconds, Stalled = stalledStep };
        }
    }

    public static class AcMove
    {
        public const float HitchFactor = 1.6f;
        public const float HitchGap = 2.2f;
        public const float HitchAfter = 4f;

        /// <summary>
        /// Steps shorter than 1 s still get a full second of allowance. A limit of 10 over 0.3 s
        /// allows 10, or 16 after a hitch.
        /// </summary>
        public static float Allowed(float limitSpeed, float seconds, bool hitch) =>
            limitSpeed * Math.Max(1f, seconds) * (hitch ? HitchFactor : 1f);

        /// <summary>
        /// Distance-per-time check: distance covered must not exceed the speed allowance over
        /// that time, widened by the hitch factor after a server hitch.
        /// </summary>
        public static bool IsJump(float dist, float seconds, float limitSpeed, bool hitch) =>
            dist > Allowed(limitSpeed, seconds, hitch);

        /// <summary>
        /// A tick gap over 2.2 s counts as a server hitch.
        /// </summary>
        public static bool Hitched(double now, double lastTick) =>
            now - lastTick > HitchGap;
    }

    /// <summary>
    /// Ability cooldowns enforced server-side. Charges per cast, so the allowance is
    /// charges + window/cooldown.
    /// </summary>
    public sealed class AcAbilityPace
    {
        public const float MinGlobalCooldown = 0.8f;
        public const float GcdWindow = 15f;
        public const float DefaultMinCooldownFactor = 0.3f;
        public const float DefaultTolerance = 0.5f;

        readonly Dictionary<string, Queue<double>> _uses = new Dictionary<string, Queue<double>>();
        readonly Queue<double> _gcd = new Queue<double>();

        static Queue<double> For(Dictionary<string, Queue<double>> q, string k)
        {
            Queue<double> v;
            if (q.TryGetValue(k, out v)) return v;
            v = new Queue<double>();
            q[k] = v;
            return v;
        }

        public static int Allowed(float cooldown, int charges, float window,
            float minCooldownFactor,
            float tolerance, int perUse = 1)
        {
            // Charges add casts the cooldown alone does not, and one use may count
            // more than once.
            double minCd = Math.Max(0.5, (double)(cooldown * Math.Max(0.05f, minCooldownFactor)));
            // Cooldown 10, 1 charge, 60 s window, factor 0.3 and tolerance 0.5: minCd = 3 and 1 +
            // 20 = 21, so ceil(21 x 1.5) + 1 = 33.
            return (int)Math.Ceiling((Math.Max(1, charges) + Math.Floor(window / minCd))
                * Math.Max(1, perUse) * (1.0 + Math.Max(0f, tolerance))) + 1;
        }

        public static int GcdAllowed(float tolerance) =>
            (int)Math.Ceiling((GcdWindow / MinGlobalCooldown) * (1.0 + Math.Max(0f, tolerance))) + 2;

        public string Note(string ability, double now, float cooldown, bool onGcd, int charges,
            float tolerance = DefaultTolerance,
            float minCooldownFactor = DefaultMinCooldownFactor, int perUse = 1)
        {
            string reason = null;
            // Abilities without a cooldown skip the per-ability count but can still count against
            // the global cooldown.
            if (cooldown > 0f)
            {
                // The window is at least 60 s or four cooldowns, whichever is longer.
                float win = Math.Max(60f, cooldown * 4f);
                var q = For(_uses, ability);
                while (q.Count > 0 && now - q.Peek() > win) q.Dequeue();
                q.Enqueue(now);
                int max = Allowed(cooldown, charges, win, minCooldownFactor, tolerance, perUse);
                if (q.Count > max)
                {
                    reason = string.Format(
                        "{0} used {1} times in {2:0} s (cooldown {3:0.#} s, at most {4} with every reduction and the tolerance)",
                        ability, q.Count, win, cooldown, max);
                    // The queue is cleared after a report, so one burst reports once and counting
                    // restarts.
                    q.Clear();
                }
            }
            if (onGcd)
            {
                while (_gcd.Count > 0 && now - _gcd.Peek() > GcdWindow) _gcd.Dequeue();
                _gcd.Enqueue(now);
                int max = GcdAllowed(tolerance) * Math.Max(1, perUse);
                // The use is always recorded, but a per-ability reason takes precedence over the
                // global one.
                if (_gcd.Count > max && reason == null)
                {
                    reason = string.Format("{0} abilities on the global cooldown in {1:0} s (at most {2})",
                        _gcd.Count, GcdWindow, max);
                    _gcd.Clear();
                }
            }
            return reason;
        }

    }

    /// <summary>
    /// Stamina spending ceiling across a window: max pool (120) + regen x full haste
    /// x the tolerance.
    /// </summary>
    public sealed class AcEnergyBudget
    {
        public const float Pool = 100f;
        public const float Regen = 10f;
        public const float MaxHaste = 0.5f;
        public const float Slack = 1.3f;
        public const float Window = 60f;

        readonly Queue<KeyValuePair<double, float>> _spent = new Queue<KeyValuePair<double, float>>();
        double _sum;

        /// <summary>
        /// What a span may spend in full: the maximum pool, plus everything the character
        /// was granted inside it, plus the regen that could accrue meanwhile.
        /// </summary>
        public static double Allowed(float window, float gained) =>
            120d + gained + window * Regen * (1f + MaxHaste) * Slack;

        public string Spend(double now, float cost, float gainedInWindow = 0f)
        {
            // Expiry runs even for zero-cost calls. A non-positive cost is never recorded.
            while (_spent.Count > 0 && now - _spent.Peek().Key > Window)
                _sum -= _spent.Dequeue().Value;
            if (cost <= 0) return null;
            _spent.Enqueue(new KeyValuePair<double, float>(now, cost));
            _sum += cost;
            double max = Allowed(Window, gainedInWindow);
            if (_sum <= max) return null;
            var reason = string.Format("spent {0:0} Energy in {1:0} s (at most {2:0} with a full pool, full Haste and the tolerance)",
                _sum, Window, max);
            // Clearing after a report means one overspend reports once rather than on every later
            // spend.
            _spent.Clear();
            _sum = 0;
            return reason;
        }
    }

    /// <summary>
    /// Whether an ownership change is a grab: the sender claims an object it neither
    /// created nor owns, from an owner that is the server or still connected, with a newer
    /// owner revision than the server's.
    /// </summary>
    public static class AcOwnership
    {
        public static bool Grab(long sender, long currentOwner, long incomingOwner,
            int incomingOwnerRev, int serverOwnerRev, long serverSession, bool createdBySender,
            bool currentOwnerConnected)
        {
            // The sender must claim the object for itself. Its own creations and objects it
            // already owns are never grabs.
            if (createdBySender || incomingOwner != sender || currentOwner == sender) return false;
            // An unowned object can be claimed freely.
            if (currentOwner == 0) return false;
            // Taking over from a disconnected client is allowed; a claim against the server or a
            // connected owner is not.
            if (currentOwner != serverSession && !currentOwnerConnected) return false;
            return incomingOwnerRev > serverOwnerRev;
        }
    }

    /// <summary>
    /// Grind detection over a player's kill times and kill positions.
    /// </summary>
    public static class AcFarm
    {
        public const double SessionGap = 900d;
        public const double DefaultHours = 4d;
        public const double DefaultCv = 0.2;
        public const double MarathonHours = 10d;
        public const double CellSize = 64d;
        public const int MinKills = 150;

        /// <summary>
        /// Coefficient of variation -- sample standard deviation over the mean.
        /// </summary>
        public static double Cv(IList<double> values)
        {
            // Too few values, or a non-positive mean, yield 1, well above the default 0.2 limit.
            if (values == null || values.Count < 2) return 1d;
            double mean = values.Average();
            if (mean <= 0d) return 1d;
            return Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1)) / mean;
        }

        /// <summary>
        /// The verdict on the current session, or null: a session without a break for too
        /// long, kills with gaps this even for hours, or hours of kills in one or two spots.
        /// </summary>
        public static string Judge(IList<double> killTimes,
            IList<KeyValuePair<float, float>> where, double now,
            double hours = DefaultHours, double cvLimit = DefaultCv)
        {
            if (killTimes == null || killTimes.Count < 2) return null;
            // If the last kill is over 15 minutes old, the session is over and nothing is judged.
            if (now - killTimes[killTimes.Count - 1] > SessionGap) return null;
            int sessionStart = killTimes.Count - 1;
            // Walks back while consecutive kills are at most 900 s apart, to find the first kill
            // of the current session.
            while (sessionStart > 0 && killTimes[sessionStart] - killTimes[sessionStart - 1] <= SessionGap)
                sessionStart--;
            // The span runs to now, not to the last kill.
            double spanH = (now - killTimes[sessionStart]) / 3600d;
            int n = killTimes.Count - sessionStart;
            // The 10-hour marathon check needs no minimum kill count.
            if (spanH >= MarathonHours)
                return string.Format("{0:0.#} h of kills without a 15-minute break ({1} kills)", spanH, n);
            if (spanH < hours || n < MinKills) return null;
            var gaps = new List<double>();
            // At most the last MinKills gaps, none crossing into an earlier session.
            for (int i = Math.Max(sessionStart + 1, killTimes.Count - MinKills); i < killTimes.Count; i++)
                gaps.Add(killTimes[i] - killTimes[i - 1]);
            double cv = Cv(gaps);
            if (cv < cvLimit)
                return string.Format("{0:0.#} h session, the last {1} kills {2:0.#} s apart with a variation of {3:0.00} (people: 0.5 and more)",
                    spanH, gaps.Count, gaps.Average(), cv);
            // Positions are used only when they line up one-to-one with the kill times.
            if (where != null && where.Count == killTimes.Count)
            {
                var cells = new HashSet<long>();
                for (int i = sessionStart; i < where.Count; i++)
                    cells.Add(((long)Math.Floor(where[i].Key / CellSize) << 32)
                        ^ (uint)(int)Math.Floor(where[i].Value / CellSize));
                if (cells.Count <= 2 && spanH >= hours)
                    return string.Format("{0:0.#} h of kills ({1}) within {2} spot(s) of {3:0} m",
                        spanH, n, cells.Count, CellSize);
            }
            return null;
        }
    }

    public static class AcSkills
    {
        /// <summary>
        /// The impossible report in a character's skills, or null: a value out of range, a
        /// capped skill that rose above the level cap, or a capped skill that rose faster
        /// than levels and play time allow.
        /// </summary>
        public static string Problem(int level, float perLevel, IDictionary<int, float> before,
            IDictionary<int, float> now, ICollection<int> capped, int levelsGained,
            float minutes, Func<int, string> name = null)
        {
            if (now == null) return null;
            // Level 7 at 5 per level gives a cap of 35, never above 100. Capped skills report only
            // above 36.
            float cap = Math.Min(100f, Math.Max(1f, perLevel) * Math.Max(1, level));
            foreach (var kv in now)
            {
                // A skill missing from before counts as 0 for the cap test.
                float old; float p = before != null && before.TryGetValue(kv.Key, out old) ? old : 0f;
                // Up to 100.5 passes as in range, which leaves room for rounding at the maximum.
                if (float.IsNaN(kv.Value) || kv.Value < 0 || kv.Value > 100.5f)
                    return string.Format("skill {0} at an impossible {1:0.#}",
                        (name != null ? name(kv.Key) : null) ?? kv.Key.ToString(), kv.Value);
                // Skills that did not rise by more than 0.01 are not judged further.
                if (kv.Value <= p + 0.01f) continue;
                if (capped != null && capped.Contains(kv.Key) && kv.Value > cap + 1f)
                    return string.Format("skill {0} rose to {1:0.#}, above the level-{2} cap of {3:0}",
                        (name != null ? name(kv.Key) : null) ?? kv.Key.ToString(), kv.Value, level, cap);
                // One level at 5 per level plus 10 minutes allows 7.5 + 20 + 5 = 32.5 points.
                float gained = Math.Max(0, levelsGained) * Math.Max(1f, perLevel) * 1.5f
                    + Math.Max(0f, minutes) * 2f + 5f;
                // The rate test needs a known earlier value, so a newly reported skill is judged
                // only by range and cap.
                if (before != null && before.ContainsKey(kv.Key) && capped != null && capped.Contains(kv.Key)
                    && kv.Value - p > gained)
                    return string.Format("skill {0} {1:0.#} -> {2:0.#} in {3:0} min",
                        (name != null ? name(kv.Key) : null) ?? kv.Key.ToString(), p, kv.Value, minutes);
            }
            return null;
        }
    }

    public static class AcConfig
    {
        /// <summary>
        /// The keys present on both sides whose values differ, sorted ordinally.
        /// </summary>
        public static List<string> Differences(IDictionary<string, string> server,
            IDictionary<string, string> client)
        {
            var diffs = new List<string>();
            // A null side yields an empty list, not an error.
            if (server == null || client == null) return diffs;
            foreach (var kv in client)
            {
                string v;
                // Keys on only one side are ignored. Values are compared ordinally and
                // case-sensitively.
                if (server.TryGetValue(kv.Key, out v) && v != kv.Value) diffs.Add(kv.Key);
            }
            // Ordinal sorting gives the same order regardless of culture or dictionary order.
            diffs.Sort(StringComparer.Ordinal);
            return diffs;
        }

        /// <summary>
        /// FNV-1a of one value, over its UTF-16 code units.
        /// </summary>
        public static string ValueHash(string value)
        {
            uint h = 2166136261u;
            // Null is hashed as an empty string.
            string s = value ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                h ^= s[i];
                h *= 16777619u;
            }
            // Always 8 lowercase hex digits.
            return h.ToString("x8");
        }
    }

    /// <summary>
    /// One player's standing on the ladder. Score decays with a half life.
    /// </summary>
    public sealed class AcStanding
    {
        public double Score;
        public double ScoreAt;
        public int Incidents;
        /// <summary>
        /// Far in the past, so the first kick and the first alert are never held back by the gaps.
        /// </summary>
        public double LastKick = -1e12;
        public double LastAlert = -1e12;
        /// <summary>Times of Unambiguous reports in enforce mode, inside the window.</summary>
        public List<double> Unambiguous = new List<double>();
    }

    public sealed class AcLadderRules
    {
        public double AlertScore = 10;
        public double KickScore = 40;
        public double TempBanScore = 100;
        public double HalfLifeHours = 24;
        public int TempBanUnambiguous = 3;
        public double TempBanWindowHours = 24;
        public double KickGapSeconds = 600;
        public double AlertGapSeconds = 600;
        public bool TempBans = true;
    }

    public static class AcLadder
    {
        public static double Decayed(double score, double seconds, double halfLifeHours)
        {
            // A non-positive half life disables decay. Score 40 after 24 h with a 24 h half life
            // becomes 20.
            if (halfLifeHours <= 0 || seconds <= 0) return score;
            return score * Math.Pow(0.5, seconds / (halfLifeHours * 3600));
        }

        /// <summary>
        /// What a report earns. Kicks and temp bans only in enforce mode, and not for an
        /// immune or alert-capped player; the report keeps counting either way.
        /// </summary>
        public static AcAction Decide(AcStanding s, AcSeverity severity, AcMode mode, AcLadderRules r,
            double now, bool immune = false, bool alertCap = false)
        {
            // Off leaves the standing untouched.
            if (mode == AcMode.Off) return AcAction.None;
            // The severity's enum value is the points added.
            s.Score = Decayed(s.Score, now - s.ScoreAt, r.HalfLifeHours) + (int)severity;
            s.ScoreAt = now;
            s.Incidents++;
            // Pruning runs after the add, so the count reflects only the last TempBanWindowHours.
            if (severity == AcSeverity.Unambiguous && mode == AcMode.Enforce) s.Unambiguous.Add(now);
            s.Unambiguous.RemoveAll((double t) => now - t > r.TempBanWindowHours * 3600);

            // Log reports still raise the score and the incident count, but never act.
            if (severity == AcSeverity.Log) return AcAction.Log;
            if (!immune && !alertCap && mode == AcMode.Enforce)
            {
                // A temp ban needs both the score and enough recent Unambiguous reports, and is
                // not limited by the kick gap.
                if (r.TempBans && s.Score >= r.TempBanScore
                    && s.Unambiguous.Count >= r.TempBanUnambiguous)
                {
                    // Kick and ban also set LastAlert, so an alert does not follow right after.
                    s.LastKick = now;
                    s.LastAlert = now;
                    return AcAction.TempBan;
                }
                if (s.Score >= r.KickScore && now - s.LastKick >= r.KickGapSeconds)
                {
                    s.LastKick = now;
                    s.LastAlert = now;
                    return AcAction.Kick;
                }
            }
            // Immune and alert-capped players still get alerts. High or above alerts below
            // AlertScore too, but within the alert gap it only flags.
            if (s.Score >= r.AlertScore || severity >= AcSeverity.High)
            {
                if (now - s.LastAlert >= r.AlertGapSeconds) { s.LastAlert = now; return AcAction.Alert; }
            }
            return AcAction.Flag;
        }
    }
}
