using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Server.Hub;
using ValheimMMO.Server.Identity;
using ValheimMMO.Social;

namespace ValheimMMO.Server.Visit
{
    /// <summary>
    /// Mail between realms through the operator's hub, and a visitor's access to the mailbox at home.
    /// Home owns the home mailbox: a visitor's realm only asks it to list, read, delete, return or take a letter.
    /// </summary>
    public static class VisitMail
    {
        public const string CrossType = "mail_x";
        public const string HomeType = "visit_mail";

        /// <summary>
        /// A visitor's last home-mailbox listing, keyed by character name without regard to case.
        /// It is replaced on each answer that carries mail and dropped by Forget.
        /// </summary>
        private static readonly Dictionary<string, List<Mail>> HomeBoxes = new Dictionary<string, List<Mail>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Letters handed to the hub that haven't been answered yet, so the same letter isn't sent twice at once.</summary>
        private static readonly HashSet<string> Sending = new HashSet<string>();
        private static JArray _realms = new JArray();
        private static float _nextSend;
        private static float _nextRealms;

        internal static void Register()
        {
            HubNotes.On(CrossType, OnCross);
            HubNotes.OnAsk(HomeType, OnHomeAsk);
            RefreshRealms();
        }

        /// <summary>The list of realms from the operator's hub, asked for again after 5 seconds while it's empty and after a minute otherwise.
        /// A failed refresh keeps the old list.</summary>
        private static void RefreshRealms()
        {
            // The next time is set before the hub answers, so a call that fails isn't retried
            // until the interval has passed.
            if (Time.time < _nextRealms || !HubClient.Configured) return;
            _nextRealms = Time.time + (_realms.Count == 0 ? 5 : 60);
            HubNotes.Realms(list => _realms = list, null);
        }

        /// <summary>The realm id for what a player typed: this realm's id or name, a listed realm's id or name (case doesn't matter),
        /// or — while the list is still empty — text that looks like a realm id.</summary>
        public static string RealmIdOf(string text)
        {
            RefreshRealms();
            text = (text ?? "").Trim();
            if (text.Length == 0) return null;
            if (string.Equals(text, HubClient.RealmId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, Visits.RealmName, StringComparison.OrdinalIgnoreCase)) return HubClient.RealmId;
            // A listed realm wins over the id-pattern fallback below, which applies only while the
            // list is empty.
            foreach (JObject r in _realms.OfType<JObject>())
                if (string.Equals((string)r["id"], text, StringComparison.OrdinalIgnoreCase)
                    || string.Equals((string)r["name"], text, StringComparison.OrdinalIgnoreCase)) return (string)r["id"];
            string id = text.ToLowerInvariant();
            // The fallback is lower-cased and 2 to 32 characters long, starting with a letter or
            // digit. For example, "North_1" gives "north_1".
            return _realms.Count == 0 && Regex.IsMatch(id, "^[a-z0-9][a-z0-9_-]{1,31}$") ? id : null;
        }

        /// <summary>A realm's name, or its id when it isn't listed.</summary>
        public static string RealmNameOf(string id)
        {
            RefreshRealms();
            if (id == HubClient.RealmId) return Visits.RealmName;
            // For an unlisted id the id itself is returned, so the caller always has something to
            // show.
            return (string)_realms.OfType<JObject>().FirstOrDefault(r => (string)r["id"] == id)?["name"] ?? id;
        }

        public static IEnumerable<JObject> Directory { get { RefreshRealms(); return _realms.OfType<JObject>(); } }

        /// <summary>Hands up to 20 waiting letters to the hub every 5 seconds. A letter leaves the outbox once the hub takes it;
        /// after it has been refused three times it goes back to its sender.</summary>
        public static void SendOutbox()
        {
            RefreshRealms();
            List<CrossMail> outbox = MailServer.Outbox;
            // The 5-second timer only advances when there is work, so a letter added after an idle
            // spell goes out on the next call.
            if (outbox == null || outbox.Count == 0 || !HubClient.Configured || Time.time < _nextSend) return;
            _nextSend = Time.time + 5f;
            // Letters still waiting for a hub answer are skipped. ToList copies the selection, so
            // the outbox can change while letters are handed out.
            foreach (CrossMail m in outbox.Where(x => !Sending.Contains(x.Id)).Take(20).ToList())
            {
                // This is marked before the call so the next round can't send the letter again
                // while the answer is pending.
                Sending.Add(m.Id);
                var payload = new JObject
                {
                    ["id"] = m.Id, ["to"] = m.To, ["from"] = m.From, ["fromRealm"] = m.FromRealm,
                    ["subject"] = m.Subject, ["body"] = m.Body, ["gold"] = m.Gold,
                    ["items"] = new JArray(m.Items.Cast<object>().ToArray()), ["returned"] = m.Returned
                };
                // The note carries the letter's own id, and the letter travels as compact JSON
                // text in the payload.
                var note = new JObject { ["id"] = m.Id, ["type"] = CrossType, ["to"] = m.Realm, ["payload"] = payload.ToString(Newtonsoft.Json.Formatting.None),
                                         ["meta"] = new JObject { ["light"] = true } };
                HubClient.Call("send", note, r =>
                {
                    Sending.Remove(m.Id);
                    // The letter leaves the outbox only after the hub has taken it, and the store
                    // is saved at once.
                    outbox.Remove(m); MailServer.SaveStore();
                    Visits.Note("mail " + m.Id + " from " + m.From + " to " + m.To + "@" + m.Realm + " is on its way");
                },
                (error, refused) =>
                {
                    Sending.Remove(m.Id);
                    // Tries counts every failure, but only a refusal can bounce the letter. For
                    // example, two timeouts then one refusal gives Tries 3, and the letter bounces
                    // on that refusal.
                    m.Tries++;
                    if (!refused || m.Tries < 3) return; // try again next loop, or give the letter back below
                    outbox.Remove(m);
                    // A returned letter is sent by the Postmaster and its To is the original
                    // sender, so it goes back to To rather than From.
                    MailServer.DeliverAcross(m.Returned ? m.To : m.From, "Postmaster", "Undeliverable: " + m.Subject,
                        "Your mail to " + m.To + " on " + RealmNameOf(m.Realm) + " couldn't be delivered (" + error + ").",
                        m.Gold, m.Items, "xback:" + m.Id);
                    MailServer.SaveStore();
                }, 20000);
            }
        }

        // ---- inbound cross-realm mail, addressed to a character here ----

        private static void OnCross(string from, JObject p)
        {
            string id = (string)p["id"] ?? "";
            string to = (string)p["to"] ?? "";
            string sender = (string)p["from"] ?? "?";
            string fromRealm = (string)p["fromRealm"] ?? from;
            // A letter without an id is dropped, as is any letter while there is no outbox.
            if (id.Length == 0 || MailServer.Outbox == null) return;
            var items = (p["items"] as JArray ?? new JArray()).Select(t => (string)t).Where(s => !string.IsNullOrEmpty(s)).ToList();
            // Negative or missing gold counts as 0.
            long gold = Math.Max(0, (long?)p["gold"] ?? 0);
            string token = "x:" + from + ":" + id; // per-sender: the letter's own id isn't trusted as globally unique
            bool returned = (bool?)p["returned"] ?? false;
            // Returned letters skip the name check and are always delivered, so a bounce to an
            // unknown name never bounces again between realms.
            if (!returned && MailServer.Known(to) == null && CharacterServer.ByName(to) == null)
            {
                // nobody here by that name: send the gold and items back to the sender's realm
                MailServer.Outbox.Add(new CrossMail { Id = "b-" + id.Substring(Math.Min(2, id.Length)), Realm = from, To = sender, From = "Postmaster", FromRealm = HubClient.RealmId,
                    Subject = "Undeliverable: " + (string)p["subject"],
                    Body = "Nobody called " + to + " lives on " + Visits.RealmName + ".",
                    Gold = gold, Items = items, Returned = true });
                MailServer.SaveStore();
                return;
            }
            string deliverFrom = returned ? "Postmaster" : sender + "@" + RealmNameOf(fromRealm);
            MailServer.DeliverAcross(to, deliverFrom, (string)p["subject"] ?? "", (string)p["body"] ?? "", gold, items, token);
        }

        /// <summary>Sends what a visitor couldn't use here back to the mailbox at home. False when the player isn't visiting here.</summary>
        public static bool RefundHome(string name, long gold, List<string> items)
        {
            VisitHost.Visitor v = VisitHost.Of(name);
            // Only a player whose visit is in the "here" state gets a refund. Otherwise the caller
            // keeps responsibility for the gold and items.
            if (v == null || v.State != "here" || MailServer.Outbox == null) return false;
            MailServer.Outbox.Add(new CrossMail { Id = "r-" + RealmCrypto.RandomHex(12), Realm = v.Home, To = name, From = "Postmaster", FromRealm = HubClient.RealmId,
                Subject = "Returned to you",
                Body = "What you sent on " + Visits.RealmName + " couldn't be done, so it was sent back here.",
                Gold = gold, Items = items.ToList(), Returned = true });
            MailServer.SaveStore();
            Visits.Tell(name, "That couldn't be done. What you sent is in your mailbox at home.", false);
            Visits.Note(string.Format("{0}: refused after its commit point: {1}c and {2} items go to the mailbox at home", name, gold, items.Count));
            return true;
        }

        // ---- a visitor's mailbox at home ----

        /// <summary>The last listing of a visitor's home mailbox, or null if there is none.</summary>
        public static List<Mail> HomeView(string name)
        {
            List<Mail> box;
            // Only visitor names have a home listing.
            if (!CharacterServer.IsVisitorName(name) || !HomeBoxes.TryGetValue(name, out box)) return null;
            return box;
        }

        public static void Inbox(string name)
        {
            // List takes no letter, so id is 0 and index is -1.
            HomeOp(name, "list", 0, -1);
        }

        /// <summary>Asks home to list, read, delete, return or take a letter, then refreshes the listing.
        /// A taken letter's gold and items are given here.</summary>
        public static void HomeOp(string name, string op, long id, int index)
        {
            VisitHost.Visitor v = VisitHost.Of(name);
            if (v == null || v.State != "here") return;
            var ask = new JObject { ["visit"] = v.Id, ["name"] = v.Name, ["op"] = op, ["id"] = id, ["index"] = index };
            HubNotes.Ask(HomeType, v.Home, ask, answer =>
            {
                var mails = answer["mails"] as JArray;
                // The listing is replaced only when the answer carries one. Entries that don't
                // convert to Mail are dropped.
                if (mails != null) HomeBoxes[name] = mails.Select(t => t.ToObject<Mail>()).Where(m => m != null).ToList();
                string why = (string)answer["why"];
                if (op == "take" && why == null)
                {
                    string claim = (string)answer["claim"];
                    if (claim != null)
                    {
                        // The answer arrives later, so the visit is looked up again by id. It may
                        // have ended, or the player may have left.
                        VisitHost.Visitor x = VisitHost.ById(v.Id);
                        if (x == null || x.State != "here" || CharacterServer.PeerOfCharacter(name) == 0)
                        {
                            Visits.Note(v.Id + ": home mail " + claim + " arrived after the visit ended: home puts it back");
                            return;
                        }
                        // The claim is recorded and saved before the gold and items are given.
                        x.Mail.Add(claim);
                        VisitHost.SaveNow();
                        var items = (answer["items"] as JArray ?? new JArray()).Select(t => (string)t).Where(s => !string.IsNullOrEmpty(s)).ToList();
                        MailServer.Give(name, Math.Max(0, (long?)answer["gold"] ?? 0), items, "From your mailbox at home", null, "mail");
                        Visits.Note(v.Id + ": " + name + " took home mail (" + claim + ")");
                    }
                }
                // Problems with a plain listing are not shown to the player.
                if (why != null && op != "list") Visits.Tell(name, why, false);
                MailServer.PushTo(name);
                // The listing is refreshed after every operation except list itself, which would
                // otherwise repeat forever.
                if (op != "list") Inbox(name);
            },
            error =>
            {
                if (op != "list") Visits.Tell(name, "Your home realm can't be reached right now, so this can't be done while you visit. Try again in a moment.", false);
            }, 8.0);
        }

        internal static void Forget(string name)
        {
            HomeBoxes.Remove(name);
        }

        /// <summary>Home's side: answers only the realm that hosts this character's visit right now.</summary>
        private static JObject OnHomeAsk(string from, JObject q)
        {
            string name = (string)q["name"] ?? "";
            string visit = (string)q["visit"] ?? "";
            string op = (string)q["op"] ?? "";
            VisitHome.AwayEntry away = VisitHome.Find(visit);
            // Home answers only the realm that currently hosts this visit, and only for the
            // character it was opened for.
            if (away == null || away.Host != from || away.State != "hosted" || !string.Equals(away.Name, name, StringComparison.OrdinalIgnoreCase))
                return new JObject { ["why"] = "Your home mailbox can't be read now." };
            long id = (long?)q["id"] ?? 0;
            string why = null;
            var answer = new JObject();
            if (op == "take")
            {
                long gold;
                List<string> items;
                Mail mail;
                why = MailServer.VisitTake(away.Name, id, (int?)q["index"] ?? -1, out gold, out items, out mail);
                if (why == null)
                {
                    // The claim keeps the letter with its gold and items so Restore can put it
                    // back in the home mailbox.
                    var claim = new VisitHome.MailClaim { Claim = "c-" + RealmCrypto.RandomHex(10), Mail = mail, Gold = gold, Items = items, At = Visits.Now };
                    VisitHome.AddMailClaim(away, claim);
                    answer["claim"] = claim.Claim;
                    answer["gold"] = gold;
                    answer["items"] = new JArray(items.Cast<object>().ToArray());
                }
            }
            else if (op == "read" || op == "delete" || op == "return")
                why = MailServer.VisitOp(away.Name, op, id);
            answer["why"] = why;
            // Every answer, refusals included, carries the current listing so the visitor's view
            // stays current.
            answer["mails"] = JArray.FromObject(MailServer.VisitList(away.Name));
            return answer;
        }

        internal static void Restore(string name, VisitHome.MailClaim c)
        {
            MailServer.VisitRestore(name, c.Mail, c.Claim);
        }
    }
}
