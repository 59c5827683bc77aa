using System;
using System.Collections.Generic;

namespace ValheimMMO.Guilds
{
    /// One member's standing inside a guild.
    public class GuildMember
    {
        public string Name;
        /// Rank slot, 0 = leader. An INDEX into the guild's rank name list
        /// (Guild.Ranks), so renaming a rank changes no member data.
        public int Rank;
        public long Joined;
        public long LastSeen;
        public string ClassId = "";
        public string LastZone = "";
        public int Level;
        /// Public note, capped at GuildRanks.MaxNote.
        public string PublicNote = "";
        /// Staff-only note.
        public string OfficerNote = "";
    }

    /// One open (or decided) request to join a guild.
    public class GuildApplication
    {
        public string Character;
        public string Account;
        public string Message = "";
        public long At;
        public int Level;
        /// pending / accepted / declined / withdrawn
        public string Status = "pending";
        /// <summary>
        /// Empty, with Decided at 0, until the application is decided.
        /// </summary>
        public string DecidedBy = "";
        public long Decided;
        public string Note = "";
        /// Class at apply time, so the officers' list reads at a glance.
        public string ClassId = "";
        /// Discord identity the applicant's account carried when they applied.
        public string DiscordName;
        /// <summary>
        /// Like DiscordName, has no initialiser and stays null unless set, unlike the other string
        /// fields.
        /// </summary>
        public string DiscordId;
    }

    /// The persisted record of one guild, with the rank NAMES as an ordered
    /// list from the leader down. Members keep a rank INDEX into this list.
    public class Guild
    {
        /// <summary>
        /// The default colour hashes this case-folded, so a rename recolours a guild with Colour -1
        /// unless only the case changes.
        /// </summary>
        public string Name;
        /// Per-rank permission bits, one slot per Ranks entry, index-parallel
        /// to Ranks.
        public List<int> RankPerms;
        public List<GuildMember> Members = new List<GuildMember>();
        public string
            Motd = "";
        public string MotdBy = "";
        public long MotdChanged;
        /// <summary>
        /// RankPerms has no initialiser and starts null; GuildRanks.Normalize, taking it by ref,
        /// creates it and sizes it to this list.
        /// </summary>
        public List<string> Ranks = new List<string>(GuildServer.DefaultRanks);
        public long Created;
        /// Names kicked from the guild.
        public List<string> Kicked = new List<string>();
        /// The shared guild bank.
        public GuildHallData Hall = new GuildHallData();
        /// Heraldry colour index into GuildPerks.Palette (-1 = unset, wears
        /// the name's default colour).
        public int Colour = -1;
        public GuildProgress Prog = new GuildProgress();
        /// The recruiting page's statement of intent. Empty = no pitch.
        public string Pitch = "";
        public long PitchChanged;
        public bool Recruiting;
        /// Applications to join, every status.
        public List<GuildApplication> Applications = new List<GuildApplication>();

        public GuildMember Find(string name)
        {
            // Case-insensitive, matching NameTaken's comparison. Returns the first match, or null
            // when none.
            return Members.Find(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
