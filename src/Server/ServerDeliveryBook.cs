using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimMMO.Server
{
    // Class/pet choices and world rewards (watchtower bounty, visions) are server-side decisions
    // that used to reach the player as a Tell: lost whenever the player wasn't online at that moment.
    // A DeliveryEntry is journaled per character on the server BEFORE anything is sent, and stays
    // pending until the character is saved again with it applied. The save summary is what proves
    // that: restart, an ordinary save per minute, crash.
    //
    // A file, not the character record: ChosenStore shuts the record's endpoint down whenever the
    // realm leaves the memory caps, and a delivery must survive exactly that (pending-journal rules:
    // "pending journal + save proof + idempotent delivery"). On disk, a character that won't spawn
    // keeps their journal too.
    public class DeliveryEntry
    {
        public string Id = "";
        public string Once;            // stable key per event: never delivered twice
        public string Source = "";     // who decided (note + log)
        public string Note;            // the same text the old Tell carried
        public long Gold;              // credit at load when not applied at send time
        public List<string> Items = new List<string>();   // ITM1/ITM2 strings, applied by wire kind
        public string Kind = DeliveryBook.KindBags;
        public float X, Y, Z;          // bag payload anchor; window payload takes this position
        public bool CreditAtSend;      // window payload: applied next to the player, credited now
        public int Rare, Epic;         // for the gold log
        public long Created;
        public int Sends;              // how often the walk was sent without a proof
        public bool Stuck;             // resumed attempts ran dry: parked for an admin
    }

    public class DeliveryAck
    {
        public string Id = "";
        public string Once;
        public long At;
    }

    public class DeliveryBook
    {
        public int Version = 1;
        public List<DeliveryEntry> Pending = new List<DeliveryEntry>();
        public List<DeliveryAck> Acked = new List<DeliveryAck>();

        public const string KindBags = "bags";
        public const string KindWindow = "window";
        public const int MaxSends = 5;
        /// <summary>
        /// 60 days in seconds: 60 * 60 * 24 * 60 = 5,184,000.
        /// </summary>
        public const long AckKeepSeconds = 60L * 60L * 24L * 60L;
        public const int MaxAcked = 2000;
        public const int ClientKeep = 300;

        /// <summary>
        /// A null or empty Once never matches, so entries without a key are never deduplicated by
        /// it.
        /// </summary>
        public bool HasOnce(string once) =>
            !string.IsNullOrEmpty(once) && (Pending.Any(e => e.Once == once) || Acked.Any(a => a.Once == once));

        public bool Add(DeliveryEntry e)
        {
            // An id already acknowledged is refused as well, so an acknowledged entry never
            // returns to Pending.
            if (e == null || string.IsNullOrEmpty(e.Id) || HasOnce(e.Once)
                || Pending.Any(p => p.Id == e.Id) || Acked.Any(a => a.Id == e.Id))
                return false;
            Pending.Add(e);
            return true;
        }

        public DeliveryEntry Find(string id) => Pending.FirstOrDefault(e => e.Id == id);

        public bool IsAcked(string id) => Acked.Any(a => a.Id == id);

        // Applied with this walk: pending before, acknowledged now.
        public List<DeliveryEntry> NewlyApplied(ICollection<string> before, ICollection<string> now) =>
            Pending.Where(e => now.Contains(e.Id) && !before.Contains(e.Id)).ToList();

        // Negative proof: a savedDeliveries the journal already knows about, at a NEW position
        // (first start after upgrading keeps what an acknowledged older proof left behind).
        public List<string> Duplicates(ICollection<string> before, ICollection<string> now) =>
            now.Where(id => !before.Contains(id) && IsAcked(id)).ToList();

        // Gold in the save is gold in the character's ledger (close() resyncs from the file), so
        // anything already absorbed must not be credited again.
        public void CreditFor(IEnumerable<DeliveryEntry> applied, out long gold, out int rare, out int epic)
        {
            gold = 0; rare = 0; epic = 0;
            foreach (var e in applied)
            {
                // Send credited these already, so they count nothing here.
                if (e.CreditAtSend) continue;    // already paid when it was sent
                // Negative amounts count as zero.
                gold += Math.Max(0L, e.Gold);
                rare += Math.Max(0, e.Rare);
                epic += Math.Max(0, e.Epic);
            }
        }

        public int Ack(IEnumerable<DeliveryEntry> applied, long now)
        {
            int n = 0;
            // The copy lets the caller pass a lazy query over Pending while this loop removes from
            // it.
            foreach (var e in applied.ToList())
            {
                // Entries no longer pending are skipped and not counted, so nothing is
                // acknowledged twice.
                if (!Pending.Remove(e)) continue;
                Acked.Add(new DeliveryAck { Id = e.Id, Once = e.Once, At = now });
                n++;
            }
            return n;
        }

        // Each character start resumes every pending entry with a fresh save proof. An entry won't
        // survive save after save only if the delivery walk itself keeps failing (for example an
        // item kind that was renamed away).
        public List<DeliveryEntry> StartSession()
        {
            var resume = new List<DeliveryEntry>();
            foreach (var e in Pending)
            {
                if (e.Stuck) continue;
                // The count includes the send made in Give. With MaxSends 5, an entry sent at Give
                // plus four starts (Sends = 5) is parked at the next start instead of being
                // resent.
                if (e.Sends >= MaxSends) e.Stuck = true;
                else { e.Sends++; resume.Add(e); }
            }
            return resume;
        }

        public bool Prune(long now)
        {
            int before = Acked.Count;
            Acked.RemoveAll(a => now - a.At > AckKeepSeconds);
            // Acked grows by appending, so trimming from the front drops the oldest
            // acknowledgments.
            if (Acked.Count > MaxAcked) Acked.RemoveRange(0, Acked.Count - MaxAcked);
            return Acked.Count != before;
        }

        // Ids a client already applied this process (or an earlier one): capped so the signal RPC
        // stays small (ids are 11 chars, keeping 300 is ~3.5 KB).
        public static List<string> ParseIds(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return new List<string>();
            // Blank and over-40-character pieces are dropped. Distinct keeps the first occurrence,
            // in order.
            return raw.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0 && s.Length <= 40).Distinct().ToList();
        }

        public static string WithId(string raw, string id)
        {
            var list = ParseIds(raw);
            if (!list.Contains(id)) list.Add(id);
            // Keeps the newest 300 ids. Adding a 301st drops the oldest one.
            if (list.Count > ClientKeep) list.RemoveRange(0, list.Count - ClientKeep);
            return string.Join(",", list.ToArray());
        }

        public static bool IsValidId(string id)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits.
            return !string.IsNullOrEmpty(id) && id.Length <= 40 && id.All(c => char.IsLetterOrDigit(c) || c == '-');
        }
    }
}
