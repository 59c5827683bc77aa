using System;
using System.Collections.Generic;

namespace ValheimMMO.Server
{
    // =====================================================================
    // OwnerPicker - which player's client simulates a zone
    //
    // The job goes to whoever can do it well: awake instances go to the
    // best-connected nearby player, and a player with a bad link never wins
    // against one with a good link.
    // =====================================================================
    public sealed class OwnerPicker
    {
        private sealed class P { public float Smooth; public bool Bad; }
        private readonly Dictionary<long, P> _peers = new Dictionary<long, P>();
        private readonly Dictionary<ulong, float> _betterSince = new Dictionary<ulong, float>();

        public float MaxPing = 150f;      // above this a player is never the owner
        public float Margin = 50f;        // a candidate must beat the owner by this...
        public float StableSeconds = 5f;  // ...for this long before we let go
        public const float DefaultPing = 80f;

        // This smooths over the jitter the ping readout has.
        public void Sample(long uid, float ping)
        {
            if (ping < 0f) ping = DefaultPing;    // no round trip yet
            if (!_peers.TryGetValue(uid, out var p)) _peers[uid] = p = new P { Smooth = ping };
            else p.Smooth = p.Smooth * 0.6f + ping * 0.4f;
            // Hysteresis so somebody sitting at 148 ms is not flapping the
            // owner every few seconds.
            if (!p.Bad && p.Smooth > MaxPing) p.Bad = true;
            else if (p.Bad && p.Smooth < MaxPing * 0.8f) p.Bad = false;
        }

        public void Forget(long uid)
        {
            _peers.Remove(uid);
            var stale = new List<ulong>();
            foreach (var k in _betterSince.Keys)
                if ((long)(k >> 32) == (uid & 0xffffffffL) || (long)(k & 0xffffffffu) == (uid & 0xffffffffL)) stale.Add(k);
            foreach (var k in stale) _betterSince.Remove(k);
        }

        // Prediction needs to see what the owner is seeing, and that is the same
        // moving average that already drives ownership.
        public bool KnownPing(long uid, out float ping, out bool bad)
        {
            if (_peers.TryGetValue(uid, out var p)) { ping = p.Smooth; bad = p.Bad; return true; }
            ping = DefaultPing; bad = false;
            return false;
        }

        private float PingOf(long uid) { return _peers.TryGetValue(uid, out var p) ? p.Smooth : DefaultPing; }
        private bool BadOf(long uid) { return _peers.TryGetValue(uid, out var p) && p.Bad; }

        /// <summary>
        /// Only the low 32 bits of each uid are kept. The key is ordered, so (owner, candidate)
        /// differs from (candidate, owner).
        /// </summary>
        private static ulong PairKey(long a, long b)
        {
            return ((ulong)(a & 0xffffffffL) << 32) | (uint)(b & 0xffffffffL);
        }

        // A candidate whose lead over the owner is under the margin loses its hold timer, whichever
        // object is being picked for, so a timer only lasts through a continuous lead.
        private void ClearTimers(long owner)
        {
            float ping = PingOf(owner);
            foreach (var kv in _peers)
                if (ping - kv.Value.Smooth < Margin) _betterSince.Remove(PairKey(owner, kv.Key));
        }

        // covering = players inside the zone's 3x3 exchange block, first is earliest-joined
        public long Pick(IList<long> covering, long current, float now)
        {
            // With nobody covering, the owner is kept, even one who has left.
            if (covering.Count == 0) return current;
            long best = covering[0];
            bool currentIsCovering = false;
            for (int i = 0; i < covering.Count; i++)
            {
                var uid = covering[i];
                if (uid == current) currentIsCovering = true;
                if (uid == best) continue;
                bool bBad = BadOf(uid), gBad = BadOf(best);
                // Being bad outranks ping entirely, whatever the numbers.
                if (bBad != gBad) { if (!bBad) best = uid; continue; }   // a good link always beats a bad one
                float bp = PingOf(uid), gp = PingOf(best);
                // On equal pings the current owner wins. Otherwise the list order decides, so
                // earlier-joined players win ties.
                if (bp < gp || (bp == gp && uid == current)) best = uid; // strictly better, or equal and current wins
            }

            // When the owner is not covering, the best candidate takes over with no margin or
            // hold.
            if (!currentIsCovering) return best;   // owner gone: instant failover
            ClearTimers(current);
            if (best == current) return current;

            // current owner is still covering: switch only with a strict margin, held for a while
            if (BadOf(current) && !BadOf(best))
            {
                _betterSince.Remove(PairKey(current, best));
                return best;                       // current has gone bad: immediate switch
            }
            var key = PairKey(current, best);
            // The lead must be at least Margin. With the defaults, an owner at 140 ms against a
            // candidate at 85 ms leads by 55, so the hold timer can start.
            float lead = PingOf(current) - PingOf(best);
            // Any dip below the margin clears the timer, so the lead must be continuous.
            if (lead < Margin) { _betterSince.Remove(key); return current; }
            // The first call with a qualifying lead only stamps the time. The owner changes once
            // the lead has lasted StableSeconds.
            if (!_betterSince.TryGetValue(key, out float since)) { _betterSince[key] = now; return current; }
            if (now - since < StableSeconds) return current;
            _betterSince.Remove(key);
            return best;
        }
    }

    // =====================================================================
    // Hand-over token bucket
    //
    // A rejoining client and its build queue would otherwise both be re-sent
    // everything nearby in a single frame. The budget refills with elapsed
    // time, and up to two seconds' worth is allowed to accumulate, which is
    // what lets a freshly arrived client catch up quickly.
    // =====================================================================
    public sealed class HandoverBucket
    {
        private float _tokens = 1000f, _at;
        private bool _started;
        public bool Take(float now, float perSecond)
        {
            // The first call starts with one second's budget, not the field's initial value.
            if (!_started) { _started = true; _at = now; _tokens = perSecond; }
            // Refill is capped at two seconds' worth. At 500 per second, that cap is 1000 tokens.
            _tokens = Math.Min(perSecond * 2f, _tokens + (now - _at) * perSecond);
            _at = now;
            // There is no debt; a refusal costs nothing.
            if (_tokens < 1f) return false;
            _tokens -= 1f;
            return true;
        }
    }

    // =====================================================================
    // Automatic performance mode
    // =====================================================================
    public sealed class AutoSwitch
    {
        public float SlowP95Ms = 28f;      // Full mode sustaining this switches to Hybrid
        public float SlowSeconds = 30f;
        public float FastP95Ms = 22f;      // Hybrid this quick is safe to try Full
        public float FastSeconds = 120f;
        public float MinHoldSeconds = 600f;
        public float PredictMarginMs = 4f; // the Full prediction must leave this much headroom
        public int HybridAbove = 30000;    // this many objects to run switches to Hybrid
        public int FullBelow = 18000;
        public float MsPerObject = 0.0015f; // fallback; replaced by measurement on the way back up

        public bool Hybrid;
        /// <summary>
        /// This starts far in the past so the first decision is not blocked by MinHoldSeconds.
        /// </summary>
        public float ModeSince = -1e9f;
        public string Reason = "";

        // time-limited sampler: frame times of the last five minutes
        private readonly List<float> _t = new List<float>(), _ms = new List<float>();
        private int _head;
        private float _fullP95;
        private int _fullObjects;
        private readonly List<float> _scratch = new List<float>();
        private float _bigSince = -1f, _slowSince = -1f;

        public void Frame(float now, float ms)
        {
            _t.Add(now); _ms.Add(ms);
            // The dead prefix is trimmed only when it is large and over half the list, which keeps
            // RemoveRange rare.
            if (_head > 2048 && _head * 2 > _t.Count) { _t.RemoveRange(0, _head); _ms.RemoveRange(0, _head); _head = 0; }
            while (_head < _t.Count && now - _t[_head] > 300f) _head++;   // never keep more than five minutes
        }

        // 95th percentile over the window, and how much of the window we actually have
        public float P95(float now, float window, out float coverage)
        {
            _scratch.Clear();
            float first = now;
            for (int i = _head; i < _t.Count; i++) if (now - _t[i] <= window) { if (_scratch.Count == 0) first = _t[i]; _scratch.Add(_ms[i]); }
            // Coverage is the span of in-window samples over the window. Samples spanning 9 s of a
            // 10 s window give 0.9.
            coverage = _scratch.Count == 0 ? 0f : Math.Min(1f, (now - first) / window);
            if (_scratch.Count == 0) return 0f;
            _scratch.Sort();
            // The index is floor(count × 0.95), clamped. With 100 samples, index 95 is used.
            return _scratch[Math.Min(_scratch.Count - 1, (int)(_scratch.Count * 0.95f))];
        }

        public void SetMode(float now, bool hybrid, string reason)
        {
            Hybrid = hybrid; ModeSince = now; Reason = reason;
            // The slow and big timers restart so the new mode counts from zero.
            _bigSince = -1f; _slowSince = -1f;
        }

        // true if the mode changed this call
        public bool Decide(float now, int wouldBuild)
        {
            float held = now - ModeSince;

            if (!Hybrid)
            {
                // More than twice HybridAbove ignores MinHoldSeconds.
                bool tooBig = wouldBuild > HybridAbove * 2;
                _bigSince = wouldBuild > HybridAbove ? (_bigSince < 0f ? now : _bigSince) : -1f;
                float slow = P95(now, 10f, out float slowCov);
                if (slowCov >= 0.9f && slow > SlowP95Ms) { if (_slowSince < 0f) _slowSince = now; }
                else _slowSince = -1f;

                if (held < MinHoldSeconds && !tooBig) return false;
                bool sustained = _slowSince >= 0f && now - _slowSince >= SlowSeconds;
                bool bigNow = _bigSince >= 0f && now - _bigSince > 10f;
                if (!sustained && !bigNow && !tooBig) return false;

                // Full's p95 and load are kept to measure the cost per object when deciding to
                // return.
                _fullP95 = slow;
                _fullObjects = wouldBuild;
                SetMode(now, true, sustained
                    ? string.Format("frames slow for {0:0} s (95th percentile {1:0.0} ms)", SlowSeconds, slow)
                    : string.Format("{0} objects to run", wouldBuild));
                return true;
            }

            if (held < MinHoldSeconds) return false;
            float fast = P95(now, FastSeconds, out float fastCov);
            if (fastCov < 0.9f || fast >= FastP95Ms) return false;
            if (wouldBuild >= FullBelow) return false;
            if (_fullObjects > 0 && _fullP95 > fast)
                MsPerObject = Math.Max(0.0003f, Math.Min(0.01f, (_fullP95 - fast) / _fullObjects));
            float predicted = fast + MsPerObject * wouldBuild;
            // With the defaults, the prediction must stay under 24 ms. 15 ms plus 0.0003 × 17000
            // gives 20.1 ms, which passes.
            if (predicted >= SlowP95Ms - PredictMarginMs) return false;
            SetMode(now, false, string.Format(
                "Hybrid frames {0:0.0} ms, Full predicted {1:0.0} ms for {2} objects", fast, predicted, wouldBuild));
            return true;
        }
    }
}
