using System;
using System.Collections.Generic;
using ValheimMMO.Social;

namespace ValheimMMO.MiniGames
{
    // ==========================================================================================
    // Axe Toss
    //
    // Skill, not luck: each player throws a set of axes at the same board and the highest total
    // wins.
    // ==========================================================================================

    public class AxeState
    {
        public const int DefaultThrows = 5;     // what one game is each, and what every player gets

        /// <summary>Axes each player throws this game.</summary>
        public int PerPlayer = DefaultThrows;
        public int Sudden;            // sudden-death rounds played so far
        public int Turn;                        // seat index to throw

        // Per seat.
        public int[] Thrown = new int[0];
        /// <summary>
        /// Each per-seat array has one entry per player, as sized by AxeRules.Start.
        /// </summary>
        public int[] Total = new int[0];
        public int[] Bulls = new int[0];

        public List<Throw> Throws = new List<Throw>();     // every throw, for the board

        public class Throw
        {
            public int Seat;
            public float X, Y;                  // where it landed, metres from the bull
            public int Points;
            public bool Idle;                   // the turn clock ran out: a miss
        }
    }

    public static class AxeRules
    {
        // Ring edges in metres, bull first, and the points each ring is worth.
        public static readonly float[] Rings = { 0.08f, 0.20f, 0.34f, 0.48f, 0.60f };
        public static readonly int[] Points = { 10, 7, 5, 3, 1 };

        public const float BoardRadius = 0.60f;     // metres, centre of the targe to the outer ring

        /// <summary>
        /// The wind: every throw lands somewhere within this radius of where it was aimed
        /// (see Wobble).
        /// </summary>
        public const float Wind = 0.12f;
        public const float MaxReach = 1.5f;
        public const float MinThrowGap = 1f;

        /// <summary>
        /// Distance from the bull picks the first ring it fits. (0.1, 0.1) is about 0.14 m out,
        /// past the bull's 0.08 but inside 0.20, so it scores 7. A point exactly on an edge counts
        /// for the inner ring, and past 0.60 m it scores 0.
        /// </summary>
        public static int Score(float x, float y)
        {
            float r = (float)Math.Sqrt(x * x + y * y);
            for (int i = 0; i < Rings.Length; i++) if (r <= Rings[i]) return Points[i];
            return 0;
        }

        public static AxeState Start(int players) =>
            new AxeState { Thrown = new int[players], Total = new int[players], Bulls = new int[players] };

        public const float ThrowMin = 4.5f, ThrowMax = 6.5f, ThrowLine = 5f, ThrowSlack = 0.75f;
        public const int MaxSudden = 3;

        /// <summary>Moves a throw to a random point within the wind's radius.</summary>
        public static void Wobble(ref float x, ref float y)
        {
            // A forced wind of zero or less leaves the throw where it was aimed.
            float wind = MgRandom.ForcedWobble ?? Wind;
            if (wind <= 0f) return;
            // The square root spreads landings evenly over the disc's area, where a plain uniform
            // distance would bunch them at the aim point. A landing is at most wind metres off.
            double a = MgRandom.Unit() * Math.PI * 2, d = Math.Sqrt(MgRandom.Unit()) * wind;
            x += (float)(Math.Cos(a) * d);
            y += (float)(Math.Sin(a) * d);
        }
    }

    public class Seat
    {
        public string Name;
        public long Held;                 // copper this seat has staked
        public bool Out;                        // forfeited or timed out of the game
        /// <summary>
        /// Kept off the wire, because only the server counts idle turns.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int Idle;                        // consecutive turns ended by the clock, server only
    }

    public class Match
    {
        public long Id;
        public string Phase = "open";    // "open", "playing" or "over"
        public string Game;
        public string Camp;                     // the camp the game is played at
        public string Host;                     // who opened the table
        public string Invited;                  // one player's name is set for a private challenge
        public int Max = 2;
        public List<Seat> Seats = new List<Seat>();
        public long Stake;                      // copper each player escrows, server side
        public int Best = 1;                    // one game, or the best of three
        public int Winner = -1;                 // the seat that took the match, -1 while running
        public string Result = "";
        public DiceState Dice;
        public AxeState Axe;
        public TttState Ttt;
        public long Pot;                        // what was taken off the table when it settled
        public long Payout;                     // what the winners were returned
        public long Cut;                        // the house's cut, wagered pots only
        public float TurnLeft;           // seconds left on the turn clock
        public float[] Board;

        /// <summary>
        /// Returns -1 when nobody of that name is seated.
        /// </summary>
        public int SeatOf(string name) => Seats.FindIndex(s => ServerPlayers.Same(s.Name, name));

        /// <summary>
        /// The server's clock values stay off the wire. Clients get TurnLeft in seconds instead.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] public float Created;                 // server realtime the table opened
        [Newtonsoft.Json.JsonIgnore] public float Deadline;                // turn clock, server realtime
        [Newtonsoft.Json.JsonIgnore] public float LastThrow;               // when the last axe landed
        [Newtonsoft.Json.JsonIgnore] public float Ended;
    }

    public class MgView
    {
        public long Now;
        public Match Mine;
        public Match[] Open = new Match[0];
        public Match[] Invites = new Match[0];          // private challenges waiting on you, outside Open
    }
}
