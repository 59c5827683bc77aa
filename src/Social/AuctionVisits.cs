using System;

namespace ValheimMMO.Social
{
    /// <summary>
    /// Where the shared auction meets realm visits, without the auction knowing about visits:
    /// the visit code (Server.Visit.Visits) fills these in once the hub is up. HomeRealmOf gives
    /// a visiting character's home realm (null: this realm is home); RequireCommit asks the home
    /// realm to commit the character's latest save before an order goes to the hub, calling back
    /// with null when it may go on or with the reason it may not.
    /// </summary>
    public static class AuctionVisits
    {
        public static Func<string, string> HomeRealmOf;

        public static Action<string, string, Action<string>> RequireCommit;
    }
}
