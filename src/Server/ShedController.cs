namespace ValheimMMO.Server
{
    /// <summary>
    /// Raises or lowers the shed level from the frame-time p95. A change happens only after the
    /// need has lasted for a hold time, which differs for each direction.
    /// </summary>
    public sealed class ShedController
    {
        public int Level;
        public float SlowMs = 28f, UpSeconds = 4f, DownSeconds = 20f;
        private float _since = -1f;
        private bool _rising;

        public int Wanted(float p95)
        {
            // With SlowMs = 28: above 44.8 wants 3, above 30.8 wants 2, and above 22.4 wants 1.
            if (p95 > SlowMs * 1.6f) return 3;
            if (p95 > SlowMs * 1.1f) return 2;
            return p95 > SlowMs * 0.8f ? 1 : 0;
        }

        /// <summary>
        /// Dropping needs p95 below 85% of the current level's entry threshold. At level 2 that is
        /// under 26.18 ms, which keeps the level from flapping at the boundary.
        /// </summary>
        private bool Calm(float p95) =>
            Level == 0 ||
            p95 < SlowMs * (Level == 1 ? 0.8f :
                            Level == 2 ? 1.1f : 1.6f) * 0.85f;

        /// <summary>True when the level moved (the caller applies it).</summary>
        public bool Update(float now, float p95)
        {
            int wanted = Wanted(p95);
            if (wanted > Level)
            {
                // Each change restarts the hold, so the level moves one step per hold. A call with
                // no pending move resets it.
                if (_since < 0f || !_rising) { _since = now; _rising = true; }
                if (now - _since < UpSeconds) return false;
                Level++;
                _since = now;
                return true;
            }
            if (wanted < Level && Calm(p95))
            {
                if (_since < 0f || _rising) { _since = now; _rising = false; }
                if (now - _since < DownSeconds) return false;
                Level--;
                _since = now;
                return true;
            }
            _since = -1f;
            return false;
        }
    }
}
