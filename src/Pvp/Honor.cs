using System;
using ValheimMMO.Quests;

namespace ValheimMMO.Pvp
{
    /// <summary>
    /// Honour: the PvP currency. Kept per character on the server with the rest of
    /// the PvP data (see PvpServer) and capped at the configured maximum. Lifetime
    /// honour decides the rank.
    /// </summary>
    public static class Honor
    {
        public const string TitleColor = "#e0a060";

        // ---------- earning and spending (server) ----------------------------
        public static void Award(string characterName, int amount, string reason)
        {
            // Zero or negative awards do nothing, and so does any award while honour is off.
            if (amount <= 0 || string.IsNullOrEmpty(characterName) || !PvpSystem.HonorEnabled) return;
            if (!PvpServer.IsServer)
            {
                Plugin.Log.LogWarning(string.Format("Honor.Award({0}, {1}) called on a client: ignored", characterName, amount));
                return;
            }
            PvpServer.CharRec r = PvpServer.Rec(characterName, true);
            if (r == null) return;

            int before = RankOf(r.Lifetime);
            // A configured maximum below 1 is raised to 1.
            long cap = Math.Max(1, PvpData.Db.honor.maxHonor);
            // The balance is capped, but lifetime takes the whole award. With cap 1000, balance
            // 950 and 100 awarded, the balance becomes 1000 and lifetime grows by 100.
            long room = Math.Min(amount, Math.Max(0, cap - r.Honor));
            r.Honor += room;
            r.Lifetime += amount;
            PvpServer.Changed(characterName, string.Format("+{0} honor: {1}", amount, reason)
                + (room < amount ? string.Format(" (capped at {0:N0})", cap) : ""));

            // Rank-up fires only when the rank rises. A jump across several ranks fires once, with
            // the final rank.
            int after = RankOf(r.Lifetime);
            if (after > before) PvpServer.RankUp(characterName, after);
        }

        public static int Get(string characterName)
        {
            PvpServer.CharRec r = PvpServer.Rec(characterName, false);
            // Balances above int.MaxValue are reported as int.MaxValue.
            return r == null ? 0 : (int)Math.Min(int.MaxValue, r.Honor);
        }

        /// <summary>Spend honour on the server; never below zero.</summary>
        public static bool Spend(string characterName, int amount, string reason)
        {
            // Spending zero succeeds whenever the record exists. A negative amount fails.
            if (amount < 0 || string.IsNullOrEmpty(characterName)) return false;
            if (!PvpServer.IsServer) return false;
            PvpServer.CharRec r = PvpServer.Rec(characterName, false);
            // No record for the name counts as not enough honour, and nothing is created.
            if (r == null || r.Honor < amount) return false;
            r.Honor -= amount;
            PvpServer.Changed(characterName, string.Format("-{0} honor: {1}", amount, reason));
            return true;
        }

        public static long Lifetime(string characterName) => PvpServer.Rec(characterName, false)?.Lifetime ?? 0;

        // ---------- ranks ----------------------------------------------------

        /// <summary>0 is no rank; 1..ranks.Count are the named ranks.</summary>
        public static int RankOf(long lifetime)
        {
            // Gives the position after the last rank whose threshold is met. With thresholds 100,
            // 500 and 2000, a lifetime of 600 is rank 2.
            int rank = 0;
            var r = PvpData.Db.ranks;
            for (int i = 0; i < r.Count; i++) if (lifetime >= r[i].honor) rank = i + 1;
            return rank;
        }

        /// <summary>The title for a rank, or null for no rank.</summary>
        public static string Title(int rank)
        {
            if (rank < 1 || rank > PvpData.Db.ranks.Count) return null;
            return PvpData.Db.ranks[rank - 1].title;
        }

        /// <summary>Lifetime honour needed for the next rank, 0 at the top.</summary>
        public static int NextRankAt(int rank)
        {
            // Ranks are numbered from 1, so the current rank used as an index gives the next
            // rank's entry.
            if (rank >= PvpData.Db.ranks.Count) return 0;
            return PvpData.Db.ranks[rank].honor;
        }

        /// <summary>"Title Name" if the player has a title from anywhere, else the plain name.</summary>
        public static string TitledName(string name)
        {
            // A PvP rank title takes precedence over a group quest title.
            string title = Title(PvpClient.RankOfPlayer(name)) ?? GroupQuestClient.TitleOf(name);
            return title == null ? name : title + " " + name;
        }

        // ---------- local player convenience ---------------------------------

        /// <summary>Local player's current balance.</summary>
        public static long Mine => PvpClient.Balance;

        /// <summary>Local player's lifetime honour.</summary>
        public static long MineLifetime => PvpClient.LifetimeHonor;

        /// <summary>Local player's rank.</summary>
        public static int MyRank => RankOf(PvpClient.LifetimeHonor);
    }
}
