using System.Collections.Generic;

namespace ValheimMMO.Server
{
    /// <summary>Weighted rate limit for announce banners over a five-minute window; banners placed
    /// close to earlier ones weigh less.</summary>
    public sealed class AcAnnounceLog
    {
        /// <summary>
        /// Entries older than Window seconds stop counting and are dropped on the next Load.
        /// </summary>
        public const float Window = 300f;

        public const float EchoSeconds = 5f;

        public const float EchoRadius = 3f;
        public const float RepeatRadius = 12f;
        public const float RepeatWeight = 0.25f;
        /// <summary>
        /// Banners are refused once the weighted sum reaches Max: 16 spread-out banners, or one
        /// followed by 60 nearby ones at a quarter each.
        /// </summary>
        public const double Max = 16d;

        private readonly List<E> _e = new List<E>();
        private bool _reported;

        public double Load(float now)
        {
            _e.RemoveAll(e => now - e.T > Window);
            double w = 0;
            foreach (E e in _e)
            {
                w += e.W;
            }

            if (w < Max)
            {
                // Dropping below Max rearms the report, so the next refusal counts as a first
                // refusal again.
                _reported = false;
            }

            return w;
        }

        public bool TryAdd(float now, float x, float z, out bool firstRefusal)
        {
            firstRefusal = false;
            if (Load(now) >= Max)
            {
                firstRefusal = !_reported;
                _reported = true;
                return false;
            }

            // Full weight anywhere else; a banner right where a counted one went up a few seconds ago is
            // free, and one near any earlier banner costs a quarter.
            float w = 1f;
            foreach (E e in _e)
            {
                // Distance is measured on the ground plane only.
                float d = (float)System.Math.Sqrt((e.X - x) * (e.X - x) + (e.Z - z) * (e.Z - z));
                if (e.W > 0f && now - e.T <= EchoSeconds && d <= EchoRadius)
                {
                    // A free echo ends the scan; otherwise the lowest weight found wins.
                    w = 0f;
                    break;
                }

                if (d <= RepeatRadius)
                {
                    w = System.Math.Min(w, RepeatWeight);
                }
            }

            _e.Add(new E { T = now, X = x, Z = z, W = w });
            return true;
        }

        private struct E
        {
            public float T;
            public float X;
            public float Z;
            public float W;
        }
    }
}
