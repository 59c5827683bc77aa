using System;
using System.Security.Cryptography;

namespace ValheimMMO.MiniGames
{
    /// <summary>What a game is called, and how many can sit at its table.</summary>
    public class GameInfo
    {
        public string Id;
        public string Name;
        public string Short;
        public int MaxPlayers;

        /// <summary>
        /// Needs an actual lane or board in the world, so it can only be offered where one exists
        /// (a camp).
        /// </summary>
        public bool InWorld;
    }

    public static class Games
    {
        public const string Raven = "raven";
        public const string Axe = "axe";
        public const string Ttt = "ttt";

        public static readonly GameInfo[] All =
        {
            new GameInfo { Id = Raven, Name = "Raven's Luck", Short = "Dice", MaxPlayers = 4 },
            new GameInfo { Id = Axe, Name = "Axe Toss", Short = "Skill", MaxPlayers = 2, InWorld = true },
            new GameInfo { Id = Ttt, Name = "Tic-Tac-Toe", Short = "Board", MaxPlayers = 2 },
        };

        /// <summary>
        /// Returns null for an unknown id, and Create uses that to refuse the game.
        /// </summary>
        public static GameInfo Get(string id)
        {
            foreach (GameInfo g in All)
                if (g.Id == id) return g;
            return null;
        }
    }

    // ==========================================================================================
    // Randomness.
    // ==========================================================================================

    public static class MgRandom
    {
        // Every value is drawn from the crypto service, so no-one can predict the dice from
        // earlier rolls.
        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();
        private static readonly byte[] Buffer = new byte[8];

        /// <summary>
        /// The shared buffer is locked so two callers never read each other's bytes.
        /// </summary>
        private static ulong Next64()
        {
            lock (Buffer)
            {
                Rng.GetBytes(Buffer);
                return BitConverter.ToUInt64(Buffer, 0);
            }
        }

        private static int Below(int count)
        {
            // Zero or one choice always gives 0 without drawing.
            if (count <= 1) return 0;
            // Rejection sampling: limit is the largest multiple of count, and any draw at or above
            // it is drawn again, so every result is equally likely. For 6, only the top four
            // 64-bit values are redrawn.
            ulong n = (ulong)count, limit = ulong.MaxValue - ulong.MaxValue % n;
            ulong v;
            do v = Next64(); while (v >= limit);
            return (int)(v % n);
        }

        /// <summary>One value 1..6. The tests force this through Forced.</summary>
        public static int D6()
        {
            // Forced values are clamped to 1..6, so an out-of-range test value still reads as a
            // die.
            if (Forced.Count > 0) return Math.Max(1, Math.Min(6, Forced.Dequeue()));
            return 1 + Below(6);
        }

        /// <summary>A uniform value in [0, 1).</summary>
        public static double Unit() => (Next64() >> 11) * (1.0 / 9007199254740992.0);

        /// <summary>A uniform index in [0, count).</summary>
        public static int Pick(int count) => Below(count);

        /// <summary>Values handed back by D6, in order, for replay and for tests.</summary>
        public static readonly System.Collections.Generic.Queue<int> Forced = new System.Collections.Generic.Queue<int>();

        public static float? ForcedWobble;      // fixed wind for a scripted throw
    }

    // ==========================================================================================
    // Raven's Luck.
    //
    // Two dice, a pot and a race to 50. The rules:
    //   * any roll without a one adds its sum to the pot; a pair adds twice its sum.
    //   * a single 1 is the Storm: the pot is lost and the turn ends, unless a shield takes it
    //     while there is a pot to lose.
    //   * rolling 1-1 is the wolf: the pot and half the banked score are lost and the turn ends,
    //     unless a shield takes the bite while there is anything to lose.
    //   * banking counts the pot into the score, and 50 or more wins.
    // ==========================================================================================

    public class DiceState
    {
        public int Turn;                    // seat index
        public int Pot;
        public int Rolls;                   // rolls since the last settle
        public int[] Score = new int[0];
        public int[] Shields = new int[0];     // shields left per seat, each takes one storm or bite
        public int[] Last = new int[0];     // the last roll, for the result popup
        public string LastText = "";        // the announcement under the dice
        public int Round = 1;               // turns around the table, for the 24-round failsafe
    }

    public static class DiceRules
    {
        public const int Target = 50;
        public const int StartShields = 2;  // shields each player starts with
        public const int MaxRounds = 24;    // beyond this the leader takes it

        public static DiceState Start(int players)
        {
            // The arrays are sized by the player count, and seats are indexed 0..players-1
            // everywhere after this.
            var s = new DiceState { Score = new int[players], Shields = new int[players] };
            for (int i = 0; i < players; i++) s.Shields[i] = StartShields;
            s.LastText = "Roll the dice.";
            return s;
        }

        /// <summary>
        /// Resolve one roll. Returns true when the roll ends the current player's turn.
        /// </summary>
        public static bool Roll(DiceState s, int a, int b)
        {
            // Turn must be a valid seat index, and it is not checked here.
            int who = s.Turn;
            s.Last = new[] { a, b };
            s.Rolls++;

            // The double one is tested first, so 1-1 is never read as a storm.
            if (a == 1 && b == 1)
            {
                // THE WOLF. A shield takes the bite while there is anything to lose.
                if (s.Shields[who] > 0 && (s.Pot > 0 || s.Score[who] > 0))
                {
                    s.Shields[who]--;
                    s.LastText = "The wolf bites at the shield: it breaks, nothing is lost. Roll on.";
                    return false;
                }
                // THE BITE. Out of shields, it takes the pot and half of what is banked.
                int lost = s.Score[who] / 2;
                s.Score[who] -= lost;
                s.LastText = $"The wolf bites! The pot ({s.Pot}) and {lost} of your score are gone.";
                s.Pot = 0;
                return true;
            }
            if (a == 1 || b == 1)
            {
                // A shield stands against the storm too, but only when there is a pot to take.
                if (s.Shields[who] > 0 && s.Pot > 0)
                {
                    s.Shields[who]--;
                    s.LastText = "The storm breaks on your shield. Roll on.";
                    return false;
                }
                s.LastText = s.Pot > 0
                    ? $"The storm! The pot ({s.Pot}) is lost."
                    : "The storm! Your turn ends.";
                s.Pot = 0;
                return true;
            }

            // For example, 4-4 adds 16 and 5-2 adds 7.
            int total = a + b;
            // A pair counts double.
            if (a == b)
            {
                s.Pot += total * 2;
                s.LastText = $"The raven calls: a pair of {a}s, +{total * 2}.";
            }
            else
            {
                s.Pot += total;
                s.LastText = $"+{total}.";
            }
            // A scoring roll never ends the turn or wins. Only Bank can win.
            return false;
        }

        /// <summary>Count the pot into the score. Returns true when this banks the game.</summary>
        public static bool Bank(DiceState s)
        {
            // Banking an empty pot is allowed and only re-checks the target.
            s.Score[s.Turn] += s.Pot;
            s.LastText = $"Banked {s.Pot}.";
            s.Pot = 0;
            return s.Score[s.Turn] >= Target;
        }

        /// <summary>
        /// playing must be at least as long as Score.
        /// </summary>
        public static void Next(DiceState s, bool[] playing)
        {
            // This looks up to n seats ahead, starting after the current one. The last step is the
            // current seat itself, so a lone player keeps the turn and a round is counted.
            int n = s.Score.Length, at = s.Turn;
            for (int step = 1; step <= n; step++)
            {
                int seat = (at + step) % n;
                if (!playing[seat]) continue;
                if (seat <= at) s.Round++;          // wrapped, a full turn around the table has passed
                s.Turn = seat;
                break;
            }
            // Pot and roll count reset even when no seat is playing and the turn stays put.
            s.Pot = 0;
            s.Rolls = 0;
        }

        /// <summary>
        /// The seat with the highest score among those still at the table, or -1 when there are no
        /// seats left or the lead is tied.
        /// </summary>
        public static int Leader(DiceState s, bool[] playing)
        {
            // high starts below any score, so a score of 0 can still lead.
            int best = -1, high = -1;
            bool tied = false;
            for (int i = 0; i < s.Score.Length; i++)
            {
                if (!playing[i]) continue;
                // A higher score clears an earlier tie. Scores 30, 30, 40 give seat 2, while 20,
                // 30, 30 give -1.
                if (s.Score[i] > high) { best = i; high = s.Score[i]; tied = false; }
                else if (s.Score[i] == high) tied = true;
            }
            return tied ? -1 : best;
        }
    }

    // ==========================================================================================
    // Tic-Tac-Toe
    //
    // A match is one game or the best of three.
    // ==========================================================================================

    public class TttState
    {
        public int Turn;
        public int Starter;             // the seat that moved first in this game
        public int Played;              // moves made so far
        public int[] Board = { -1, -1, -1, -1, -1, -1, -1, -1, -1 };    // seat by cell, -1 empty
        public int[] Wins = { 0, 0 };   // games won per seat
        public int Best = 1;
        public int[] Line = new int[0];         // the three cells a winning game was won on
        public string LastText = "";
    }

    public static class TttRules
    {
        public const int MaxGames = 5;

        /// <summary>Games needed to take the match.</summary>
        public static int Need(TttState s) => s.Best >= 3 ? 2 : 1;

        /// <summary>The winning three cells, or null.</summary>
        public static int[] Winning(int[] board)
        {
            // Empty cells hold -1, so a line of three empty cells never counts.
            foreach (int[] l in Lines)
                if (board[l[0]] >= 0 && board[l[0]] == board[l[1]] && board[l[1]] == board[l[2]])
                    return l;
            return null;
        }

        public static bool Full(int[] board)
        {
            foreach (int c in board) if (c < 0) return false;
            return true;
        }

        /// <summary>Next game of a match: an empty board, the given seat to move first.</summary>
        public static void NewGame(TttState s, int starter)
        {
            s.Board = new[] { -1, -1, -1, -1, -1, -1, -1, -1, -1 };
            s.Starter = starter;
            s.Turn = starter;
        }

        /// <summary>
        /// Cells are numbered row by row, 0-2 on top. The lines are three rows, three columns and
        /// two diagonals.
        /// </summary>
        private static readonly int[][] Lines = {
        new[]{0,1,2},new[]{3,4,5},new[]{6,7,8},new[]{0,3,6},new[]{1,4,7},new[]{2,5,8},new[]{0,4,8},new[]{2,4,6}};
    }
}
