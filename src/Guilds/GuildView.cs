/*
 * Holds the guild data sent to one member, with helpers that read that member's rank and
 * permission bits.
 */
namespace ValheimMMO.Guilds
{
    /// <summary>The guild as the world sends it to one of its members.</summary>
    public class GuildView
    {
        public string Name;
        public string Motd;
        public long MotdAt;
        public string[] Ranks;
        public int MyRank;
        public int MyPerms;
        public long Created;
        public Member[] Members;
        public int Colour;
        public int Level;
        public long Points;
        public long NextAt;

        /// <summary>
        /// Rank 0 is the master.
        /// </summary>
        public bool IsMaster => MyRank == 0;

        /// <summary>
        /// The master passes every check. Otherwise every bit of perm must be set in MyPerms, so a
        /// combined flag needs all its bits.
        /// </summary>
        public bool Can(GuildPerm perm) => MyRank == 0 || (MyPerms & (int)perm) == (int)perm;

        /// <summary>
        /// Holding any one of these four permissions is enough.
        /// </summary>
        public bool IsOfficer => Can(GuildPerm.Invite) || Can(GuildPerm.Kick) || Can(GuildPerm.ManageGuild) || Can(GuildPerm.OfficerChatRead);

        /// <summary>
        /// These start empty rather than null, so code reading them can loop without null checks.
        /// </summary>
        public string MotdBy = "";
        public int[] RankPerms = new int[0];
        public GuildAchievements.Row[] Achs = new GuildAchievements.Row[0];
        public Alt[] Alts = new Alt[0];

        /// <summary>One member of the guild.</summary>
        public class Member
        {
            public string Name;
            public string ClassId;
            public int Rank;
            public int Level;
            public bool Online;
            public long LastSeen;
            public bool Mine;
            /// <summary>
            /// Zone fields start empty rather than null.
            /// </summary>
            public string Zone = "";
            public string LastZone = "";
            public string PublicNote = "";
            public string OfficerNote = "";
        }

        /// <summary>Another character of the reader's, and why it cannot join.</summary>
        public class Alt
        {
            public string Name;
            public string ClassId;
            public string Problem;
            public int Level;
        }
    }
}
