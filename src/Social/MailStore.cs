/*
 * Plain data for the realm's mail, stored as one document: counters, name lists, all mails, and an
 * outbox of mails bound for other realms.
 */
using System.Collections.Generic;

namespace ValheimMMO.Social
{
/// <summary>The whole realm mail document.</summary>
public class MailStore
{
    public int Copper;
    /// <summary>
    /// Starts at 1, so an id of 0 never names a stored mail.
    /// </summary>
    public long NextId = 1;
    public List<string> Characters = new List<string>();
    public List<string> Once = new List<string>();
    public List<Mail> Mails = new List<Mail>();
    public List<CrossMail> Outbox = new List<CrossMail>();
}

/// <summary>A mail between realms, kept in the outbox.</summary>
public class CrossMail
{
    public string Id = "", Realm = "", To = "", From = "", FromRealm = "", Subject = "", Body = "";
    public List<string> Items = new List<string>();
    public long Gold, Created;
    public bool Returned;
    public int Tries;
}
}
