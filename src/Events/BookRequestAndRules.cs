/*
 * Carries one booking request and the booking limits; PlayerEvents.Rules fills BookRules from
 * server config, and PlayerEvents.Check trims and normalises a request's Kind, Title and Text in
 * place.
 */
using System.Collections.Generic;
namespace ValheimMMO.Events {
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
        public int MinLeadMinutes = 60;
        public int MaxDaysAhead = 14;
        public int MaxOpenPerGuild = 2;
        public int MaxPerWeek = 3;
        public int MaxHours = 3;
    }
}
