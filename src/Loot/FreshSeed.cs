using System;
using System.Threading;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Seeds for rolls that differ from call to call, even within one clock
    /// tick: a counter, a fresh Guid, a shared Random and the clock are mixed
    /// into one value.
    /// </summary>
    public static class FreshSeed
    {
        static long _counter;

        public static int Next()
        {
            // The counter makes two calls in the same clock tick differ.
            long tick = Interlocked.Increment(ref _counter);
            int guid = Guid.NewGuid().GetHashCode();
            int drawn;
            // System.Random is not thread-safe, so draws from the shared instance are serialised.
            lock (Gate) { drawn = Source.Next(); }
            // Multiplying by an odd constant is a bijection mod 2^32, which spreads the counter's
            // low bits.
            return Mix(unchecked((int)tick * 625341585) ^ guid ^ drawn ^ unchecked((int)(DateTime.UtcNow.Ticks & 0x7fffffff)));
        }

        public static string NewId()
        {
            // Twelve hex digits from a fresh Guid, or 48 bits.
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        // A 32-bit integer mix: a bijection, so distinctness survives it.
        static int Mix(int x) { unchecked { uint v = (uint)x; v = (v ^ (v >> 16)) * 0x7feb352d; v = (v ^ (v >> 15)) * 0x846ca68b; return (int)(v ^ (v >> 16)); } }

        static readonly Random Source = new Random(Guid.NewGuid().GetHashCode() ^ Environment.TickCount);
        static readonly object Gate = new object();
    }
}
