using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.Professions
{
    /// <summary>
    /// The hooked-fish bar game as pure numbers, so the client that plays it and the server that
    /// replays it get the same ending from the same inputs: fixed 0.02 s ticks, its own seeded
    /// random sequence (never Unity's), and the only input the held/released state of Block.
    /// The fish wanders the track, sometimes darting; holding lifts the bar, releasing lets it
    /// fall. While the fish is inside the bar the meter fills, outside it drains: full lands the
    /// fish, empty (or running out of time) loses it. A game never left by the fish is perfect.
    /// </summary>
    public class FishingGameSim
    {
        public const float TickSeconds = 0.02f;

        public enum Outcome { None, Caught, Escaped }

        /// <summary>One game's numbers; the server sends them to the client field by field.</summary>
        public class Params
        {
            public uint Seed;
            public float Difficulty;
            /// <summary>Track lengths per second the fish swims.</summary>
            public float FishSpeed;
            /// <summary>Chance per second of a dart.</summary>
            public float DartChance;
            /// <summary>How far a dart throws the fish's goal, in track lengths.</summary>
            public float DartSize;
            /// <summary>How much the fish wobbles about its course.</summary>
            public float Drift;
            /// <summary>Seconds between the fish picking a new goal.</summary>
            public float Retarget;
            /// <summary>The bar's share of the track.</summary>
            public float BarSize;
            /// <summary>Seconds inside the bar to fill the meter from empty.</summary>
            public float FillSeconds;
            /// <summary>Seconds outside the bar to drain a full meter.</summary>
            public float DrainSeconds;
            public int MaxTicks;
            public bool Lunker;

            /// <summary>The fewest ticks a catch can take: filling the meter from its start.</summary>
            public int MinCatchTicks => Mathf.CeilToInt(FillSeconds * (1f - StartMeter) / TickSeconds);
        }

        public const float StartMeter = 0.3f;
        private const float Lift = 2.0f;
        private const float Gravity = 1.8f;
        private const float MaxBarSpeed = 1.0f;

        /// <summary>A game in progress (or ended).</summary>
        public class State
        {
            public readonly Params P;
            public int Tick;
            /// <summary>The bar's lower edge, 0..1 - BarSize.</summary>
            public float Bar;
            public float Fish;
            public float Meter = StartMeter;
            public bool Inside;
            public bool Perfect = true;
            public Outcome Result = Outcome.None;

            private uint _rng;
            private float _barSpeed;
            private float _goal;
            private float _retargetIn;

            public State(Params p)
            {
                P = p;
                _rng = p.Seed != 0 ? p.Seed : 0x9E3779B9u;
                Fish = 0.2f + 0.6f * Next();
                _goal = Fish;
                Bar = Mathf.Clamp(Fish - p.BarSize * 0.5f, 0f, 1f - p.BarSize);
                Inside = true;
            }

            private float Next()
            {
                _rng ^= _rng << 13;
                _rng ^= _rng >> 17;
                _rng ^= _rng << 5;
                return (_rng >> 8) * (1f / 16777216f);
            }

            /// <summary>One tick with Block held or not.</summary>
            public void Step(bool held)
            {
                if (Result != Outcome.None) return;
                Tick++;
                float dt = TickSeconds;

                _barSpeed = Mathf.Clamp(_barSpeed + (held ? Lift : -Gravity) * dt, -MaxBarSpeed, MaxBarSpeed);
                Bar += _barSpeed * dt;
                float top = 1f - P.BarSize;
                if (Bar <= 0f) { Bar = 0f; if (_barSpeed < 0f) _barSpeed = 0f; }
                if (Bar >= top) { Bar = top; if (_barSpeed > 0f) _barSpeed = 0f; }

                _retargetIn -= dt;
                if (_retargetIn <= 0f)
                {
                    _retargetIn = P.Retarget * (0.5f + Next());
                    _goal = Next();
                }
                if (Next() < P.DartChance * dt)
                    _goal = Mathf.Clamp01(Fish + (Next() < 0.5f ? -P.DartSize : P.DartSize));
                float wobble = (Next() - 0.5f) * P.Drift * dt;
                float toward = Mathf.Clamp(_goal - Fish, -P.FishSpeed * dt, P.FishSpeed * dt);
                Fish = Mathf.Clamp01(Fish + toward + wobble);

                Inside = Fish >= Bar && Fish <= Bar + P.BarSize;
                if (!Inside) Perfect = false;
                Meter = Mathf.Clamp01(Meter + (Inside ? dt / Mathf.Max(0.1f, P.FillSeconds) : -dt / Mathf.Max(0.1f, P.DrainSeconds)));
                if (Meter >= 1f) Result = Outcome.Caught;
                else if (Meter <= 0f || Tick >= P.MaxTicks) Result = Outcome.Escaped;
            }
        }

        /// <summary>
        /// A game's numbers from its difficulty (0.05..0.9) and the angler: skill (the profession
        /// scale) and the Fishing profession widen the bar and slow the drain; a lunker is harder
        /// and slower to land.
        /// </summary>
        public static Params Make(uint seed, float difficulty, float skill, bool profession, bool lunker)
        {
            float d = Mathf.Clamp(difficulty + (lunker ? 0.15f : 0f), 0.05f, 1f);
            float u = ProfessionData.Unit(skill);
            return new Params
            {
                Seed = seed,
                Difficulty = d,
                FishSpeed = 0.2f + 0.5f * d,
                DartChance = 0.1f + 0.8f * d,
                DartSize = 0.1f + 0.25f * d,
                Drift = 0.2f + 0.6f * d,
                Retarget = 1.6f - 1.0f * d,
                BarSize = Mathf.Clamp(0.26f + 0.10f * u + (profession ? 0.03f : 0f) - 0.08f * d, 0.12f, 0.45f),
                FillSeconds = (3f + 4f * d) * (lunker ? 1.5f : 1f),
                DrainSeconds = 5f + 3f * u + (profession ? 1f : 0f),
                MaxTicks = Mathf.RoundToInt((lunker ? 90f : 60f) / TickSeconds),
                Lunker = lunker,
            };
        }

        /// <summary>
        /// Plays a recorded game again: Block starts released and flips at every toggle tick (the
        /// first tick of the new state), for at most <paramref name="ticks"/> ticks.
        /// </summary>
        public static State Replay(Params p, List<int> toggles, int ticks)
        {
            var s = new State(p);
            var flips = new HashSet<int>(toggles ?? new List<int>());
            bool held = false;
            while (s.Result == Outcome.None && s.Tick < ticks)
            {
                if (flips.Contains(s.Tick + 1)) held = !held;
                s.Step(held);
            }
            return s;
        }

        /// <summary>
        /// A bot angler: holds while the fish is above the bar's middle, misjudging a share
        /// <paramref name="mistakes"/> of its looks (every 0.2 s); records its toggles as the
        /// client does (at most 399).
        /// </summary>
        public static State PlayBot(Params p, List<int> toggles, float mistakes)
        {
            var s = new State(p);
            uint rng = (p.Seed * 2654435761u) ^ 0x5bd1e995u;
            if (rng == 0) rng = 1;
            bool held = false, want = false;
            while (s.Result == Outcome.None && s.Tick < p.MaxTicks)
            {
                if (s.Tick % 10 == 0)
                {
                    float mid = s.Bar + p.BarSize * 0.5f;
                    want = s.Fish > mid;
                    rng ^= rng << 13; rng ^= rng >> 17; rng ^= rng << 5;
                    if ((rng >> 8) * (1f / 16777216f) < mistakes) want = !want;
                }
                if (want != held && toggles.Count < 399)
                {
                    held = want;
                    toggles.Add(s.Tick + 1);
                }
                s.Step(held);
            }
            return s;
        }
    }
}
