/*
 * Builds a read-only 'While you were away' card at login and sends it to the client as JSON over a
 * routed RPC. OnSelect checks the config switch, the visitor flag and the minimum absence before
 * calling Build. Build asks each source in a fixed order: mail and auction payouts, the rested
 * bank, guild news, the version and the festival calendar. Each source appends to one shared row
 * list, which is then cut to MaxRows. Bind must run before Enabled can be true, and TestBuild
 * calls Build directly with a made-up absence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Events;
using ValheimMMO.Guilds;
using ValheimMMO.Progression;
using ValheimMMO.Social;

namespace ValheimMMO.Server
{
    // 'While you were away': when a character logs in after a decent absence, one card
    // with everything that happened while they were gone. Every piece already exists
    // somewhere server-side (the mailbox, the Auction House's payout mails, rested
    // experience, guild notes and members, the version, the calendar), so this
    // is read-only: nothing is written, nothing is charged, and the whole feature is one
    // checkbox - off, no card is built and none is sent.
    public class AwayRow
    {
        public string Kind = "";
        public string Text = "";
        public string Tip = "";
        // A row the player can press goes with this.
        public string Action = "";
        /// <summary>
        /// The value sent with Action; the update row puts the version here.
        /// </summary>
        public string Arg = "";
        // Guild rows also carry a text without the members' names.
        public string Private;
    }
    public class AwaySummary
    {
        /// <summary>
        /// Whole minutes, rounded down: 5430 seconds away gives 90.
        /// </summary>
        public long AwayMinutes;
        public List<AwayRow> Rows = new List<AwayRow>();
    }
    public static class AwayServer
    {
        /// <summary>
        /// The client has to register a handler under this same name to receive the card.
        /// </summary>
        public const string Rpc = "ValheimMMO_Away";
        /// <summary>
        /// Trimming happens after every source has added its rows, so the late ones, such as the
        /// festival row, are the first to be dropped.
        /// </summary>
        public const int MaxRows = 7;
        const int MaxNames = 3;

        static ConfigEntry<bool> _enabled;
        static ConfigEntry<int> _minMinutes;

        /// <summary>
        /// Stays false until Bind has run, and the bound default is off.
        /// </summary>
        public static bool Enabled => _enabled != null && _enabled.Value;
        /// <summary>
        /// Falls back to 30 while unbound and never drops below 1 minute.
        /// </summary>
        public static int MinMinutes => Math.Max(1, _minMinutes?.Value ?? 30);

        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Away", "Enabled", false,
                "The 'While you were away' card at login: letters waiting, sales, "
                + "rested experience, guild news, a new update and the next festival. "
                + "Off: no card is built or shown");
            // The range tops out at 10080 minutes, which is seven days.
            _minMinutes = ServerConfig.Bind(config, "Away", "MinMinutes", 30,
                "The card only comes after the character was away at least this many "
                + "minutes",
                new AcceptableValueRange<int>(1, 10080));
        }

        // Additive, never fatal.
        public static void OnSelect(long peer, CharacterServer.Record r, long since, string previousVersion)
        {
            // A since of zero or less means there is no earlier logout time to measure from, so no
            // card is built.
            if (!Enabled || r == null || r.Visitor || since <= 0 || ZRoutedRpc.instance == null) return;
            try
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // With MinMinutes at 30 the threshold is 1800 seconds, so a 29-minute absence
                // returns here. The 60L keeps the product a long.
                if (now - since < MinMinutes * 60L) return;
                var card = Build(r.Name, r.Level, since, now, previousVersion);
                // An empty card is never sent.
                if (card.Rows.Count == 0) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, Rpc,
                    JsonConvert.SerializeObject(card));
            }
            catch (Exception e)
            {
                // Only a warning is logged; the login goes on without the card.
                Plugin.Log.LogWarning("Away: could not build the card for " + r.Name + ": " + e.Message);
            }
        }

        // The card's rows: mail and sales first, then rested experience, guild news,
        // the update and the festival; at most MaxRows of them.
        public static AwaySummary Build(string name, int level, long since, long now,
            string previousVersion)
        {
            var card = new AwaySummary { AwayMinutes = Math.Max(0L, now - since) / 60L };
            var rows = card.Rows;
            AddMail(rows, name, since);
            AddRested(rows, name, level);
            AddGuild(rows, name, since);
            AddUpdate(rows, previousVersion);
            AddFestival(rows, DateTimeOffset.FromUnixTimeSeconds(now).UtcDateTime);
            // With 9 rows, this removes 2 rows starting at index 7.
            if (rows.Count > MaxRows) rows.RemoveRange(MaxRows, rows.Count - MaxRows);
            return card;
        }

        static string Plural(long n, string one, string many) => n == 1 ? one : many;

        static string Names(List<string> items)
        {
            var shown = string.Join(", ", items.Take(MaxNames).ToArray());
            // Five names give "A, B, C and 2 more"; three or fewer are simply joined with commas.
            return items.Count <= MaxNames ? shown : shown + " and " + (items.Count - MaxNames) + " more";
        }

        static void AddMail(List<AwayRow> rows, string name, long since)
        {
            if (!MailServer.Active) return;
            // Takes all of the recipient's mail, read or not and of any age, so the waiting count
            // is not limited to the absence.
            var mails = MailServer.Store.Mails
                .Where(m => ServerPlayers.Same(m.To, name)).ToList();
            var waiting = mails.Count(m => !m.Read);
            if (waiting > 0)
                rows.Add(new AwayRow
                {
                    Kind = "mail",
                    Text = waiting + Plural(waiting, " letter", " letters") + " waiting",
                    Tip = "Visit a mailbox in any camp to read them."
                });
            // The Auction House's payout mails ("Auction successful: <Name>" pays the
            // seller; "Auction expired: ..." returns the item) - sold and expired items
            // by name, gold in the row that names it.
            var sold = new List<string>();
            var expired = new List<string>();
            long gold = 0;
            foreach (var m in mails)
            {
                // Only mail sent at or after since and from the "Auction House" sender counts as a
                // payout.
                if (m.Sent < since || m.From != "Auction House" || m.Subject == null) continue;
                if (m.Subject.StartsWith("Auction successful: ", StringComparison.Ordinal))
                {
                    // Skips the 20-character "Auction successful: " prefix and keeps the item
                    // name; the expired branch skips its 17-character prefix the same way.
                    sold.Add(m.Subject.Substring(20));
                    // A negative amount is clamped to zero so it cannot shrink the total.
                    gold += Math.Max(0L, m.Gold);
                }
                else if (m.Subject.StartsWith("Auction expired: ", StringComparison.Ordinal))
                    expired.Add(m.Subject.Substring(17));
            }
            if (sold.Count > 0)
                rows.Add(new AwayRow
                {
                    Kind = "sold",
                    Text = "Sold: " + Names(sold),
                    Tip = "Paid out by mail: " + Economy.Format(gold, false) + " (deposits returned, the auction cut taken)."
                });
            if (expired.Count > 0)
                rows.Add(new AwayRow
                {
                    Kind = "expired",
                    Text = "Expired: " + Names(expired) + " (back by mail)",
                    Tip = "Nobody bought " + (expired.Count == 1 ? "it" : "them") + ". The items are in your mailbox."
                });
        }

        static void AddRested(List<AwayRow> rows, string name, int level)
        {
            var e = RestedServer.Get(name, false);
            // Skipped when nothing was ever earned or the bank is empty.
            if (e == null || e.LastEarned <= 0 || e.Bank <= 0) return;
            // The bank is measured in units of the XP needed for the character's next level, with
            // the level clamped to at least 1.
            long levelXp = XpSystem.XpToNextRaw(Math.Max(1, level));
            if (levelXp <= 0) return;
            // A bank of 1500 against 1000 per level gives "1.5"; 2000 gives "2". The invariant
            // culture keeps the decimal point a dot.
            var amount = ((double)e.Bank / levelXp).ToString("0.#", CultureInfo.InvariantCulture);
            rows.Add(new AwayRow
            {
                Kind = "rested",
                Text = "Rested: " + amount + " levels of bonus experience",
                Tip = "Kills give double experience until the bonus is used up."
            });
        }

        static void AddGuild(List<AwayRow> rows, string name, long since)
        {
            var g = GuildServer.GuildOf(name);
            if (g == null) return;
            // Shown only when the message changed after since and is not empty.
            if (g.MotdChanged > since && !string.IsNullOrEmpty(g.Motd))
                rows.Add(new AwayRow
                {
                    Kind = "guild",
                    Text = "New message of the day",
                    Tip = g.Motd
                });
            // New members appear oldest join first, and the player's own entry is left out.
            var joined = g.Members
                .Where(m => m.Joined > since && !ServerPlayers.Same(m.Name, name))
                .OrderBy(m => m.Joined).Select(m => m.Name).ToList();
            if (joined.Count > 0)
                rows.Add(new AwayRow
                {
                    Kind = "guild",
                    Text = joined.Count + " joined: " + Names(joined),
                    Private = joined.Count + " joined the guild",
                    Tip = "New members of " + g.Name + "."
                });
        }

        static void AddUpdate(List<AwayRow> rows, string previousVersion)
        {
            // No row when the previous version is unknown or already matches the current one.
            if (string.IsNullOrEmpty(previousVersion) || previousVersion == "0.39.9") return;
            rows.Add(new AwayRow
            {
                Kind = "update",
                Text = "A new update is out: 0.39.9",
                Tip = "See what changed on the website.",
                Action = "patchnotes", Arg = "0.39.9"
            });
        }

        static void AddFestival(List<AwayRow> rows, DateTime utc)
        {
            try
            {
                if (!SeasonalEvents.Enabled) return;
                SeasonalEvents.Span next = null;
                // Spans are looked up over eight days, but only those starting strictly after now
                // and at most seven days ahead count. The earliest of them wins.
                foreach (var def in SeasonalEvents.Data.events)
                    foreach (var s in SeasonalEvents.Spans(def, utc, utc.AddDays(8)))
                        if (s.First > utc && s.First <= utc.AddDays(7)
                            && (next == null || s.First < next.First)) next = s;
                if (next == null) return;
                // Rounds up: 1.2 days gives 2, shown as "in 2 days", and 0.5 gives 1, shown as
                // "tomorrow".
                var days = (int)Math.Ceiling((next.First - utc).TotalDays);
                var when = days <= 1 ? "tomorrow" : "in " + days + " days";
                rows.Add(new AwayRow
                {
                    Kind = "festival",
                    Text = next.Def.name + " begins " + when,
                    Tip = "Open the calendar to see the festival days."
                });
            }
            catch (Exception)
            {
                // The calendar row is decoration; the mail and the money rows must
                // not lose their game to it.
            }
        }

        /// <summary>
        /// Turns hours into seconds, so 2.5 hours means since is 9000 seconds before now. It takes
        /// the level from the character record, or 1 if there is none. It ignores Enabled and
        /// MinMinutes and sends nothing.
        /// </summary>
        public static AwaySummary TestBuild(string name, double hours, string previousVersion)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var r = CharacterServer.ByName(name);
            return Build(name, r != null ? r.Level : 1, now - (long)(hours * 3600), now, previousVersion);
        }
    }
}
