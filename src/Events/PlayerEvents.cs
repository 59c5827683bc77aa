using System.Collections.Generic;
namespace ValheimMMO.Events {
    // A player-run event as it is stored.
    public class PlayerEvent {
        public int Id;
        public long Start;
        public long End;
        public long Created;
        public bool Reminded;
        public string Guild = "";
        public string Booker = "";
        public string BookerAccount = "";
        public string Kind = "";
        public string Title = "";
        public string Text = "";
        public string Camp = "";
        /// <summary>
        /// Lists start empty rather than null, so a stored event can be appended to without a
        /// check; State starts as "open".
        /// </summary>
        public List<string> Interested = new List<string>();
        public List<string> Reporters = new List<string>();
        public string State = "open";
        public string HiddenBy = "";
        public string CancelledBy = "";
        public string DiscordId = "";
    }
    // What a player asks for.
    public class BookRequest {
        public long Start;
        public int Hours;
        public string Kind = "";
        public string Title = "";
        public string Text = "";
        public string Camp = "";
    }
    // Server policy for bookings.
    public class BookRules {
        /// <summary>
        /// Defaults for a booking: at least 60 minutes' notice, at most 14 days ahead and 3 hours
        /// long; a guild may hold 2 open.
        /// </summary>
        public int MinLeadMinutes = 60;
        public int MaxDaysAhead = 14;
        public int MaxOpenPerGuild = 2;
        public int MaxPerWeek = 3;
        public int MaxHours = 3;
    }
}
