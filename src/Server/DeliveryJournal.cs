using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server.Identity;
using ValheimMMO.Social;

namespace ValheimMMO.Server
{
    // The delivery side of DeliveryBook: one journal per character under config/ValheimMMO/
    // characters/deliveries. Credit and acknowledgment happen at the save proof (OnGoodSave,
    // hooked by CharacterServer into its own proof walk), nowhere else: never while the character
    // is in the world. Anything that finds the server with entries pending at the next login
    // mails them instead (ToMail), so a delivery reaches the player either way.
    public static class DeliveryJournal
    {
        public const string DeliverRpc = "ValheimMMO_Deliver";
        public const string KeyApplied = "ValheimMMO.Delivered";

        /// <summary>
        /// Names are matched case-insensitively, and PathOf lowercases them, so any spelling of a
        /// name shares one book and one file.
        /// </summary>
        static readonly Dictionary<string, DeliveryBook> Books =
            new Dictionary<string, DeliveryBook>(StringComparer.OrdinalIgnoreCase);

        // Tests drive the decision without a spawned character.
        public static bool TestDisabled;
        public static readonly List<string> Log = new List<string>();

        static string Dir => Path.Combine(Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"),
            "characters"), "deliveries");

        static string PathOf(string name) => Path.Combine(Dir, name.ToLowerInvariant() + ".json");

        static void Note(string line)
        {
            Log.Add(DateTime.UtcNow.ToString("HH:mm:ss ") + line);
            // Only the last 80 lines are kept.
            if (Log.Count > 80) Log.RemoveAt(0);
        }

        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // The single decision for "is this story line delivered only through the journal": the
        // character may hold a journal and has a peer on this server.
        public static bool Applies(string name) =>
            CanHold(name) && CharacterServer.PeerOf(name) != 0;

        // A character may hold a journal: canonical name, not a visitor, and this is the
        // dedicated process the server stands in.
        public static bool CanHold(string name)
        {
            if (TestDisabled || string.IsNullOrEmpty(name) || ZNet.instance == null
                || !ZNet.instance.IsDedicated() || !CharacterServer.Active) return false;
            var rec = CharacterServer.ByName(name);
            return rec != null && !rec.Visitor;
        }

        // Loaded only for characters that exist on disk (or that had a journal this process):
        // each save would otherwise recreate an empty file for a casual visitor.
        static DeliveryBook Book(string name)
        {
            if (Books.TryGetValue(name, out var b)) return b;
            var path = PathOf(name);
            bool recovered;
            // Loading is attempted even when only the .bak file is left.
            b = (File.Exists(path) || File.Exists(path + ".bak"))
                ? AtomicFile.Load(path, "Deliveries", s => JsonConvert.DeserializeObject<DeliveryBook>(s), out recovered)
                : null;
            // The error is logged only when the main file exists but gave nothing back. The new
            // empty book replaces that file at the next save.
            if (b == null && File.Exists(path))
                Plugin.Log.LogError($"Deliveries: the journal of {name} could not be read (restore " +
                                    $"{path} from a store snapshot); starting a new one");
            b = b ?? new DeliveryBook();
            // Even an empty book is cached, so later lookups don't touch the disk again.
            Books[name] = b;
            return b;
        }

        static void Save(string name, DeliveryBook b)
        {
            Directory.CreateDirectory(Dir);
            AtomicFile.WriteAllText(PathOf(name), JsonConvert.SerializeObject(b, Formatting.Indented));
        }

        static void Rarities(List<string> items, out int rare, out int epic)
        {
            rare = epic = 0;
            foreach (var d in items)
            {
                string err;
                var s = StoredItem.Describe(d, out err, allowBound: true);
                if (s == null) continue;
                // Rarity 2 counts as rare and 3 as epic. Items that fail to describe count as
                // neither.
                if (s.Rarity == 2) rare++;
                if (s.Rarity == 3) epic++;
            }
        }

        // Journals the delivery, then (when the character already spawned) tries to send it.
        // bags: bounty/vision reward (committed as an ordinary save, credited at the save proof).
        // window: class/pet choices (applied next to the player, credited right away).
        public static string Give(string name, long gold, List<string> items, string note, string source,
            string once = null, string kind = DeliveryBook.KindBags, Vector3 position = default,
            bool creditAtSend = false)
        {
            items = (items ?? new List<string>()).Where(d => !string.IsNullOrEmpty(d)).ToList();
            // Null means nothing was journaled. An empty string means the once key was journaled
            // before.
            if (gold <= 0 && items.Count == 0) return null;
            // A gold window never exists: the popup's content collides with the choice windows'
            // messages, so gold always goes into a mail bag (class quests: the faith reward).
            if (kind == DeliveryBook.KindWindow && gold > 0)
            {
                // With no items, the window entry simply becomes a bags entry that carries the
                // gold.
                if (items.Count == 0) kind = DeliveryBook.KindBags;
                else
                {
                    // Gold splits off into its own bags entry, keyed once + ":gold", so each half
                    // is deduplicated on its own and the window half keeps only the items.
                    Give(name, gold, null, note, source, once != null ? once + ":gold" : null,
                        DeliveryBook.KindBags, position, creditAtSend);
                    gold = 0;
                }
            }
            // The book and file are keyed by the record's canonical name whenever the record is
            // known.
            var canon = CharacterServer.ByName(name)?.Name ?? name;
            var book = Book(canon);
            if (book.HasOnce(once))
            {
                Note($"{canon}: {once} was journaled before (not again)");
                return "";
            }
            Rarities(items, out int rare, out int epic);
            var e = new DeliveryEntry
            {
                Id = "d" + RealmCrypto.RandomHex(10),
                Once = once, Source = source ?? "", Note = note,
                Gold = Math.Max(0L, gold), Items = items, Kind = kind,
                X = position.x, Y = position.y, Z = position.z,
                CreditAtSend = creditAtSend, Rare = rare, Epic = epic, Created = Now
            };
            book.Add(e);
            // The entry reaches disk before any send. If the write fails, it is taken out of
            // memory too and never sent, so memory matches the file.
            try { Save(canon, book); }
            catch (Exception ex)
            {
                book.Pending.Remove(e);
                Plugin.Log.LogError($"Deliveries: could not write the journal of {canon}: {ex.Message}");
                return null;
            }
            Note($"{canon}: journaled {e.Id} ({source}) {gold}c, {items.Count} item(s)"
                + (once != null ? $" once {once}" : ""));

            if (CharacterServer.Spawned(canon))
            {
                // This send counts toward MaxSends just like a resend at login.
                e.Sends++;
                // A failure here only logs. The entry itself is already on disk from the write
                // above.
                SaveQuiet(canon, book);
                Send(CharacterServer.PeerOf(canon), canon, e);
            }
            return e.Id;
        }

        // Test-only: journal an entry without the delivery walk (no live character to send it to).
        public static string TestJournalOnly(string name, long gold, List<string> items, string note,
            string once, string kind)
        {
            var canon = CharacterServer.ByName(name)?.Name ?? name;
            var book = Book(canon);
            Rarities(items, out int rare, out int epic);
            var e = new DeliveryEntry
            {
                Id = "d" + RealmCrypto.RandomHex(10), Once = once, Source = "test", Note = note,
                Gold = gold, Items = items, Kind = kind, Rare = rare, Epic = epic, Created = Now
            };
            if (!book.Add(e)) return "";
            Save(canon, book);
            Note($"{canon}: journaled {e.Id} (test, not sent)");
            return e.Id;
        }

        public static bool Journaled(string name, string once)
        {
            if (string.IsNullOrEmpty(once) || string.IsNullOrEmpty(name) || !CharacterServer.Active)
                return false;
            var canon = CharacterServer.ByName(name)?.Name ?? name;
            if (!Books.ContainsKey(canon) && !File.Exists(PathOf(canon)) && !File.Exists(PathOf(canon) + ".bak"))
                return false;
            return Book(canon).HasOnce(once);
        }

        static void SaveQuiet(string name, DeliveryBook b)
        {
            try { Save(name, b); }
            catch (Exception e) { Plugin.Log.LogWarning($"Deliveries: could not write the journal of {name}: {e.Message}"); }
        }

        public class Wire
        {
            public string Id;
            public string Note;
            public string Kind;
            public long Gold;
            public float X, Y, Z;
            public List<string> Items = new List<string>();
        }

        static void Send(long peer, string name, DeliveryEntry e)
        {
            // Without a peer or the RPC layer, nothing is sent or credited. The entry stays
            // pending for the next start or for ToMail.
            if (peer == 0 || ZRoutedRpc.instance == null) return;
            // Window payloads are credited here, which is why CreditFor skips them at the save
            // proof.
            if (e.CreditAtSend) CharacterServer.Credit(name, e.Gold, e.Rare, e.Epic);
            var wire = new Wire
            {
                Id = e.Id, Note = e.Note, Kind = e.Kind, Gold = e.Gold,
                Items = e.Items, X = e.X, Y = e.Y, Z = e.Z
            };
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, DeliverRpc, JsonConvert.SerializeObject(wire));
        }

        // Called from CharacterServer right after a player's prefab spawned.
        internal static void OnSpawn(long peer, string name)
        {
            if (!Applies(name)) return;
            var book = Book(name);
            // With nothing pending, returning here means no journal file is written.
            if (book.Pending.Count == 0) return;
            var resume = book.StartSession();
            // The raised send counts are written before anything is sent.
            SaveQuiet(name, book);
            // Unpark resets Sends to 0, so entries an admin released are not reported here.
            foreach (var s in book.Pending.Where(x => x.Stuck && x.Sends >= DeliveryBook.MaxSends))
                Plugin.Log.LogWarning($"Deliveries: {name}'s {s.Id} ({s.Source}, {s.Gold}c, " +
                                      $"{s.Items.Count} item(s)) was sent {s.Sends} times and never shown in a save: parked for an admin (delivery_journal)");
            foreach (var e in resume) Send(peer, name, e);
            if (resume.Count > 0)
                Note($"{name}: sent {resume.Count} pending deliveries again at login");
        }

        /// <summary>
        /// A missing summary or id set counts as no delivered ids.
        /// </summary>
        static HashSet<string> Ids(SaveSummary s) => s?.Delivered ?? new HashSet<string>();

        // The proof walk found nothing wrong as well: credit the newly applied deliveries (once
        // each, against the previous proof), or refuse with a reason when an already acknowledged
        // id shows up at a new position again.
        internal static string Credits(string name, SaveSummary before, SaveSummary now,
            out long gold, out int rare, out int epic)
        {
            gold = 0; rare = 0; epic = 0;
            // A character with no book in memory or main file on disk gets no credit and no
            // refusal.
            if (now == null || name == null || (!Books.ContainsKey(name) && !File.Exists(PathOf(name))))
                return null;
            var book = Book(name);
            var bIds = Ids(before);
            // Any duplicate refuses the whole proof before anything is credited.
            var dups = book.Duplicates(bIds, Ids(now));
            if (dups.Count > 0)
                return "a delivery applied twice (" + string.Join(", ", dups.ToArray()) + ")";
            // Only entries absent from the previous proof and present now are credited. Each id is
            // credited once, against the previous proof.
            book.CreditFor(book.NewlyApplied(bIds, Ids(now)), out gold, out rare, out epic);
            return null;
        }

        // The walk's final save ACTION holds the character lock, so the journal must be settled
        // (Credits+OnGoodSave) before delete_character releases it: a create/delete between the
        // action and OnGoodSave would otherwise erase the credited journal and then have it
        // rewritten.
        internal static bool Settles(string name, SaveSummary before, SaveSummary now) =>
            name != null && Books.TryGetValue(name, out var b) &&
            now != null && b.NewlyApplied(Ids(before), Ids(now)).Count > 0;

        internal static void OnGoodSave(string name, SaveSummary before, SaveSummary now)
        {
            // Books not in memory are skipped. Credits loads the book during the same proof walk.
            if (name == null || !Books.TryGetValue(name, out var book)) return;
            var newly = book.NewlyApplied(Ids(before), Ids(now));
            bool pruned = book.Prune(Now);
            // When nothing was applied or pruned, the file is not rewritten.
            if (newly.Count == 0 && !pruned) return;
            book.Ack(newly, Now);
            SaveQuiet(name, book);
            if (newly.Count > 0)
                Note($"{name}: acknowledged " + string.Join(", ", newly.Select(e => e.Id).ToArray()));
        }

        internal static void Unload(string name)
        {
            // This drops only the cached book. The file on disk stays.
            if (name != null) Books.Remove(name);
        }

        // Called by MailServer.LoadCharacter right after a character save exists (first login of a
        // class-chosen character, or whenever the server ran without its boot proof): converted
        // deliveries land in the mailbox before the game opens the save, and are acknowledged
        // immediately because the save that now holds them is the proof.
        public static int ToMail(string name)
        {
            if (string.IsNullOrEmpty(name) || !MailServer.Active ||
                (!File.Exists(PathOf(name)) && !Books.ContainsKey(name))) return 0;
            var book = Book(name);
            var list = book.Pending.ToList();
            if (list.Count == 0) return 0;
            foreach (var e in list)
            {
                // An item that can't be described still goes into the mail, as a placeholder bag
                // that keeps the raw data.
                var bags = e.Items.Select(d =>
                {
                    string err;
                    var s = StoredItem.Describe(d, out err, allowBound: true) ?? new StoredItem
                    {
                        Data = d, Prefab = "?", Name = "Item", Stack = 1, Quality = 1
                    };
                    return s;
                }).ToList();
                MailServer.Deliver(name, "Postmaster", e.Note ?? "Delivered to you", "", e.Gold, bags, 0, true,
                    "delivery:" + e.Id);
            }
            // Every pending entry is acknowledged here, parked ones included.
            book.Ack(list, Now);
            SaveQuiet(name, book);
            Note($"{name}: {list.Count} pending deliveries went to the mailbox");
            return list.Count;
        }

        // Admin erase: a deleted character's journal goes too (ids differ after a recreate).
        public static void Erase(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            Books.Remove(name);
            var path = PathOf(name);
            try
            {
                using (AtomicFile.Erasing())
                {
                    if (File.Exists(path)) File.Delete(path);
                    AtomicFile.DeleteBackups(path);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Deliveries: could not erase the journal of {name}: {e.Message}");
            }
        }

        // Test/admin view: pending ids with their size and creation time, recent acknowledgments.
        public static object Describe(string name)
        {
            if (string.IsNullOrEmpty(name)) return new { log = Log.ToArray() };
            var book = Book(CharacterServer.ByName(name)?.Name ?? name);
            return new
            {
                pending = book.Pending.Select(e => new
                {
                    e.Id, e.Source, e.Once, e.Kind, e.Gold, items = e.Items.Count, e.Rare, e.Epic,
                    e.Sends, e.Stuck, e.Created
                }).ToArray(),
                acknowledged = book.Acked.Skip(Math.Max(0, book.Acked.Count - 30))
                    .Select(a => new { a.Id, a.Once, a.At }).ToArray(),
                log = Log.ToArray()
            };
        }

        // Admin unpark: resume the walk at the next online proof.
        public static bool Unpark(string name, string id)
        {
            var book = Book(CharacterServer.ByName(name)?.Name ?? name);
            var e = book.Find(id);
            if (e == null) return false;
            e.Stuck = false;
            // Clearing Stuck and Sends gives the entry the full MaxSends again from the next
            // start.
            e.Sends = 0;
            SaveQuiet(name, book);
            return true;
        }
    }
}
