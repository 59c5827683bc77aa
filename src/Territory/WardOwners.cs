/*
 * Keeps the owner of each ward and portal across restarts, keyed by a random mark stored on the
 * piece rather than by its world id. WardOwnerBook does the matching in memory: at start,
 * Reconcile binds each piece to a record, trying first the mark the piece carries, then prefab and
 * position, then the version-1 id-keyed entries, and drops records left without a piece.
 * WardOwners wraps one book loaded lazily from a JSON file. It moves a version-1 file's entries
 * into the old set and marks the store dirty on each change, so that Flush writes it. Reconcile
 * runs once after all structures are in, and Attach and Remember cover pieces met or placed later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ValheimMMO.Territory
{
    /// <summary>
    /// One owner entry. Prefab and X, Y, Z are the place the record was bound at; they stay empty
    /// until creation or a first Bind fills them.
    /// </summary>
    public class WardOwnerRecord
    {
        public string Account = "";
        public string Name = "";
        public long Creator;
        public long At;
        public string Prefab = "";
        public float X, Y, Z;
        /// <summary>
        /// An empty prefab means no place yet, so TryMark accepts any piece carrying this mark and
        /// Bind then fills the place.
        /// </summary>
        public bool HasPlace => Prefab.Length > 0;
        /// <summary>
        /// Every field is a string or a value, so the copy shares nothing that can change.
        /// </summary>
        public WardOwnerRecord Copy() { return (WardOwnerRecord)MemberwiseClone(); }
    }

    public struct WardPiece
    {
        public string Zdo;
        public string Prefab;
        public float X, Y, Z;
        public string Mark;
        public long Creator;
        public WardPiece(string zdo, string prefab, float x, float y, float z, string mark, long creator)
        {
            // Null prefab and mark become empty so that Mark.Length and prefab comparisons cannot
            // throw; Zdo is left as given.
            Zdo = zdo; Prefab = prefab ?? ""; X = x; Y = y; Z = z;
            Mark = mark ?? ""; Creator = creator;
        }
    }

    public class WardOwnerReconcile
    {
        public int Pieces;
        public int ByMark;
        public int ByPlace;
        public int FromOldFile;
        public int Unmatched;
        public int Stale;
        public int OldDropped;
        public bool Skipped;
        public override string ToString()
        {
            // Skipped means the counts were taken but nothing was removed and the old entries were
            // kept.
            return Skipped
                ? $"no wards or portals in the world but records on file: nothing removed ({Stale} records, " +
                  $"{OldDropped} old entries kept)"
                : $"{Pieces} in the world: {ByMark} by their mark, {ByPlace} by their place, " +
                  $"{FromOldFile} from the old file, {Unmatched} without a record; " +
                  $"{Stale} stale records removed, {OldDropped} old id-keyed entries dropped";
        }
    }

    // The record itself, with no file, no IO and no world: which piece is which record, and
    // what a start is to do with both.
    public class WardOwnerBook
    {
        /// <summary>
        /// A marked piece whose prefab differs from its record's, or that is more than 1 unit away,
        /// is not taken by mark. An unmarked piece matches only a same-prefab record within 0.5
        /// units.
        /// </summary>
        public const float MarkReach = 1f;
        public const float PlaceReach = 0.5f;

        /// <summary>
        /// This is the caller's dictionary itself, and WardOwners passes the store's, so changes
        /// here are what gets saved.
        /// </summary>
        public readonly Dictionary<string, WardOwnerRecord> ByMark;
        public readonly Dictionary<string, WardOwnerRecord> Old;   // id-keyed, dropped by a start that searches
        /// <summary>
        /// Two-way binding for this session, kept in step by Bind and Forget; a mark missing from
        /// _zdoOfMark counts as free, and therefore stale.
        /// </summary>
        private readonly Dictionary<string, string> _markOfZdo = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _zdoOfMark = new Dictionary<string, string>();
        private readonly Func<string> _newMark;

        public WardOwnerBook(
            Dictionary<string, WardOwnerRecord> byMark,
            Dictionary<string, WardOwnerRecord> old,
            Func<string> newMark)
        {
            ByMark = byMark ?? new Dictionary<string, WardOwnerRecord>();
            Old = old ?? new Dictionary<string, WardOwnerRecord>();
            // Default marks are the first 20 hex characters of a new GUID.
            _newMark = newMark ?? (() => Guid.NewGuid().ToString("N").Substring(0, 20));
        }

        public int Count { get { return ByMark.Count; } }
        public int Bound { get { return _markOfZdo.Count; } }

        /// <summary>
        /// Null for an unknown id, or when the bound mark has no record.
        /// </summary>
        public WardOwnerRecord Of(string zdo)
        {
            string mark;
            WardOwnerRecord rec;
            return zdo != null && _markOfZdo.TryGetValue(zdo, out mark) && ByMark.TryGetValue(mark, out rec)
                ? rec : null;
        }

        public string MarkOf(string zdo)
        {
            string mark;
            return zdo != null && _markOfZdo.TryGetValue(zdo, out mark) ? mark : null;
        }

        private static float Dist(WardOwnerRecord r, WardPiece p)
        {
            float dx = r.X - p.X, dy = r.Y - p.Y, dz = r.Z - p.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private bool Free(string mark) { return !_zdoOfMark.ContainsKey(mark); }

        // One mark per piece: binding a piece again releases the mark it had.
        private void Bind(WardPiece p, string mark)
        {
            string prior;
            // Releasing the earlier mark frees it, so it is counted stale unless another piece
            // binds it.
            if (_markOfZdo.TryGetValue(p.Zdo, out prior)) _zdoOfMark.Remove(prior);
            _markOfZdo[p.Zdo] = mark;
            _zdoOfMark[mark] = p.Zdo;
            var rec = ByMark[mark];
            // A record keeps its first place; later binds within reach do not move it.
            if (!rec.HasPlace) { rec.Prefab = p.Prefab; rec.X = p.X; rec.Y = p.Y; rec.Z = p.Z; }
        }

        private bool TryMark(WardPiece p)
        {
            WardOwnerRecord rec;
            // A mark already taken this session is refused. If two pieces carry the same mark, the
            // first in list order wins and the other falls through to place or old matching.
            if (p.Mark.Length == 0 || !Free(p.Mark) || !ByMark.TryGetValue(p.Mark, out rec)) return false;
            if (rec.HasPlace && (rec.Prefab != p.Prefab || Dist(rec, p) > MarkReach)) return false;
            Bind(p, p.Mark);
            return true;
        }

        /// <summary>
        /// Takes the closest free, same-prefab record within PlaceReach. Because of "&lt;=", a
        /// later record at the same distance replaces an earlier one.
        /// </summary>
        private bool TryPlace(WardPiece p)
        {
            string best = null;
            float bd = PlaceReach;
            foreach (var kv in ByMark)
                if (kv.Value.HasPlace && kv.Value.Prefab == p.Prefab && Free(kv.Key))
                {
                    float d = Dist(kv.Value, p);
                    if (d <= bd) { bd = d; best = kv.Key; }
                }
            if (best == null) return false;
            Bind(p, best);
            return true;
        }

        private bool TryOld(WardPiece p)
        {
            if (Old.Count == 0) return false;
            WardOwnerRecord rec;
            // The entry under the piece's own id is used unless both creators are known and
            // differ. Otherwise the newest entry, by At, with the piece's creator is used, and a
            // piece with creator 0 gets nothing.
            if (!Old.TryGetValue(p.Zdo, out rec) || (rec.Creator != 0L && p.Creator != 0L && rec.Creator != p.Creator))
            {
                rec = null;
                if (p.Creator == 0L) return false;
                foreach (var kv in Old)
                    if (kv.Value.Creator == p.Creator && (rec == null || kv.Value.At > rec.At))
                        rec = kv.Value;
            }
            if (rec == null) return false;
            // Old entries are not removed as they are used, so several pieces of one creator can
            // each take a copy of the same entry, each under a new mark and at its own place.
            var move = rec.Copy();
            move.Prefab = p.Prefab;
            move.X = p.X; move.Y = p.Y; move.Z = p.Z;
            var mark = NewMark();
            ByMark[mark] = move;
            Bind(p, mark);
            return true;
        }

        /// <summary>
        /// Draws again until the mark is non-empty and not already a key in ByMark.
        /// </summary>
        private string NewMark()
        {
            string mark;
            do mark = _newMark();
            while (string.IsNullOrEmpty(mark) || ByMark.ContainsKey(mark));
            return mark;
        }

        // Once, after every structure is in.
        public WardOwnerReconcile Reconcile(IList<WardPiece> pieces)
        {
            // Bindings start empty, so each run matches from scratch. Marks are tried for all
            // pieces before any place matching, so that a piece's own record is claimed before a
            // neighbour could take it by place.
            _markOfZdo.Clear();
            _zdoOfMark.Clear();
            var rows = new WardOwnerReconcile { Pieces = pieces.Count };
            var rest = new List<WardPiece>();
            foreach (var p in pieces)
                if (TryMark(p)) rows.ByMark++; else rest.Add(p);
            var left = new List<WardPiece>();
            foreach (var p in rest)
                if (TryPlace(p)) rows.ByPlace++; else left.Add(p);
            foreach (var p in left)
                if (TryOld(p)) rows.FromOldFile++; else rows.Unmatched++;

            // Stale records are counted before the skip check so that a skipped run still reports
            // them.
            var stale = ByMark.Keys.Where(Free).ToList();
            rows.Stale = stale.Count;
            rows.OldDropped = Old.Count;
            // With no pieces but records on file, nothing is removed and Old is kept;
            // PruneIfSkipped removes the stale records later.
            if (pieces.Count == 0 && (ByMark.Count > 0 || Old.Count > 0))
            { rows.Skipped = true; return rows; }
            foreach (var mark in stale) ByMark.Remove(mark);
            Old.Clear();
            return rows;
        }

        /// <summary>
        /// For a piece met after the start: an already bound piece returns its record, then mark
        /// and place are tried but not the old entries. Returns null when nothing matches.
        /// </summary>
        public WardOwnerRecord Attach(WardPiece p)
        {
            var had = Of(p.Zdo);
            if (had != null) return had;
            if (!TryMark(p) && !TryPlace(p)) return null;
            return Of(p.Zdo);
        }

        /// <summary>
        /// Refuses an empty id, an empty account or an already bound piece. The piece's own mark is
        /// not looked at, and a new mark is always drawn.
        /// </summary>
        public bool Remember(WardPiece p, string account, string name, long creator, long at)
        {
            if (string.IsNullOrEmpty(p.Zdo) || string.IsNullOrEmpty(account) || _markOfZdo.ContainsKey(p.Zdo)) return false;
            var mark = NewMark();
            ByMark[mark] = new WardOwnerRecord
            {
                Account = account, Name = name ?? "", Creator = creator, At = at,
                Prefab = p.Prefab, X = p.X, Y = p.Y, Z = p.Z
            };
            Bind(p, mark);
            return true;
        }

        /// <summary>
        /// Removes every record no piece is bound to right now and returns how many were removed.
        /// </summary>
        public int PruneStale()
        {
            var stale = ByMark.Keys.Where(Free).ToList();
            foreach (var mark in stale) ByMark.Remove(mark);
            return stale.Count;
        }

        /// <summary>
        /// Drops both directions of the binding and the record; returns true only if a record was
        /// removed.
        /// </summary>
        public bool Forget(string zdo)
        {
            string mark;
            if (zdo == null || !_markOfZdo.TryGetValue(zdo, out mark)) return false;
            _markOfZdo.Remove(zdo);
            _zdoOfMark.Remove(mark);
            return ByMark.Remove(mark);
        }

        public string ZdoOf(string mark)
        {
            string zdo;
            return mark != null && _zdoOfMark.TryGetValue(mark, out zdo) ? zdo : null;
        }
    }

    // The owner of every ward and portal, as one JSON file with one entry per mark.
    public static class WardOwners
    {
        /// <summary>
        /// The ZDO string key that PieceOf reads the mark from.
        /// </summary>
        public const string MarkKey = "mmo_owner_mark";
        public const int FileVersion = 2;
        /// <summary>
        /// Structures maps mark to record. Legacy holds version-1 id-keyed entries until a start's
        /// match drops them. Salt feeds KeyOf.
        /// </summary>
        private class Store
        {
            public int Version;
            public Dictionary<string, WardOwnerRecord> Structures = new Dictionary<string, WardOwnerRecord>();
            public Dictionary<string, WardOwnerRecord> Legacy;
            public string Salt = "";
        }
        // The version-1 file is kept beside it, the v1 -> v2 migration's only way back.
        public static string BackupPath { get { return Path.Combine(Dir, "ward_owners.v1.json"); } }

        private static Store _store;
        private static WardOwnerBook _book;
        /// <summary>
        /// Set by every change and cleared by a successful Flush.
        /// </summary>
        private static bool _dirty;

        // What the start's match did, to the log and to status.
        public static WardOwnerReconcile LastReconcile;

        private static string Dir { get { return Path.Combine(Paths.ConfigPath, "ValheimMMO"); } }
        private static string FilePath { get { return Path.Combine(Dir, "ward_owners.json"); } }

        /// <summary>
        /// Loads the file on first use and builds the one book over the store's dictionaries.
        /// </summary>
        private static WardOwnerBook Book
        {
            get
            {
                if (_book != null) return _book;
                _store = Social.JsonStore.Load<Store>(FilePath, "Ward owners");
                if (_store.Structures == null) _store.Structures = new Dictionary<string, WardOwnerRecord>();
                // A version-1 file's entries become Legacy and Structures starts empty. The copy
                // is made only once, and a failed copy does not stop the migration.
                if (_store.Version < FileVersion)
                {
                    if (_store.Structures.Count > 0)
                    {
                        try
                        {
                            if (File.Exists(FilePath) && !File.Exists(BackupPath)) File.Copy(FilePath, BackupPath);
                        }
                        catch (Exception e)
                        {
                            Plugin.Log.LogWarning("Ward owners: could not keep a copy of the old file: " + e.Message);
                        }
                        _store.Legacy = _store.Structures;
                        Plugin.Log.LogInfo($"Ward owners: the old file's {_store.Legacy.Count} entries are matched to the world at this start (copy: {BackupPath})");
                    }
                    // The version is raised even for an empty old file, and _dirty makes the next
                    // Flush write it.
                    _store.Structures = new Dictionary<string, WardOwnerRecord>();
                    _store.Version = FileVersion;
                    _dirty = true;
                }
                // The salt is made once and saved; a new salt would change every key that KeyOf
                // returns.
                if (string.IsNullOrEmpty(_store.Salt))
                {
                    var bytes = new byte[32];
                    using (var strong = RandomNumberGenerator.Create()) strong.GetBytes(bytes);
                    _store.Salt = string.Concat(bytes.Select(b => b.ToString("x2")).ToArray());
                    _dirty = true;
                }
                // When Legacy is null, the book makes its own Old, and Flush later puts that into
                // the store.
                _book = new WardOwnerBook(_store.Structures, _store.Legacy, NewMark);
                return _book;
            }
        }

        // A strong mark per piece, 10 bytes in hex.
        private static string NewMark()
        {
            var bytes = new byte[10];
            using (var strong = RandomNumberGenerator.Create()) strong.GetBytes(bytes);
            return string.Concat(bytes.Select(b => b.ToString("x2")).ToArray());
        }

        /// <summary>
        /// Reading Data forces the load so that the salt and version exist.
        /// </summary>
        private static Store Data { get { if (_book == null) { var b = Book; } return _store; } }
        public static int Count { get { return Book.Count; } }

        public static void Flush()
        {
            // Does nothing while clean, or before anything is loaded.
            if (!_dirty || _store == null) return;
            _dirty = false;
            // Legacy is written only while the book's Old has entries, and is null once a run has
            // cleared it.
            _store.Legacy = (_book != null && _book.Old.Count > 0) ? _book.Old : null;
            try { Social.JsonStore.Save(FilePath, _store); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Ward owners: could not save: " + e.Message);
                _dirty = true;   // the next flush tries again
            }
        }

        public static void Unload()
        {
            // Saves first; the next access reloads from the file.
            Flush();
            _store = null;
            _book = null;
            LastReconcile = null;
        }

        /// <summary>
        /// Without a ZNetScene, the prefab falls back to the prefab number as text. The creator
        /// defaults to 0 when absent.
        /// </summary>
        public static WardPiece PieceOf(ZDO zdo)
        {
            var pos = zdo.GetPosition();
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            return new WardPiece(
                zdo.m_uid.ToString(),
                prefab != null ? prefab.name : zdo.GetPrefab().ToString(),
                pos.x, pos.y, pos.z,
                zdo.GetString(MarkKey, ""),
                zdo.GetLong(ZDOVars.s_creator, 0L));
        }

        // Once, after every structure is in.
        public static WardOwnerReconcile Reconcile(IEnumerable<ZDO> structures)
        {
            var rows = Book.Reconcile(structures.Select(PieceOf).ToList());
            // Always dirty, because binding can fill places and remove records.
            _dirty = true;
            if (rows.Skipped) Plugin.Log.LogWarning("Ward owners: " + rows);
            else Plugin.Log.LogInfo("Ward owners: " + rows);
            LastReconcile = rows;
            return rows;
        }

        // The start's match was skipped because the world had no pieces; once it has some,
        // the records without a piece are removed.
        public static void PruneIfSkipped(int piecesInWorld)
        {
            // Acts only after a skipped run, once the world has pieces, and only once, because it
            // clears Skipped. Old entries are left as they are.
            if (_book == null || LastReconcile == null || !LastReconcile.Skipped || piecesInWorld == 0) return;
            var n = _book.PruneStale();
            LastReconcile.Skipped = false;
            LastReconcile.Stale = n;
            _dirty = true;
            Plugin.Log.LogInfo($"Ward owners: world has {piecesInWorld} pieces now, {n} records without a piece removed " +
                               "(the start's match was skipped)");
        }

        public static WardOwnerRecord Of(ZDOID id) { return Book.Of(id.ToString()); }
        public static string MarkOf(ZDOID id) { return Book.MarkOf(id.ToString()); }

        /// <summary>
        /// Dirty only when a new binding was made; that binding can also fill a record's place.
        /// </summary>
        public static WardOwnerRecord Attach(ZDO zdo)
        {
            if (zdo == null) return null;
            var had = Book.Of(zdo.m_uid.ToString()) != null;
            var r = Book.Attach(PieceOf(zdo));
            if (r != null && !had) _dirty = true;
            return r;
        }

        public static bool Remember(ZDO zdo, string account, string name, long creator)
        {
            if (zdo == null || zdo.m_uid.IsNone() || string.IsNullOrEmpty(account)) return false;
            if (!Book.Remember(PieceOf(zdo),
                    account, name, creator, DateTimeOffset.UtcNow.ToUnixTimeSeconds())) return false;
            _dirty = true;
            return true;
        }

        public static void Reassign(ZDOID id, string account, string name, long creator)
        {
            if (id.IsNone() || string.IsNullOrEmpty(account)) return;
            var rec = Of(id);
            // A piece without a record gets a new one through Remember; otherwise the record is
            // rewritten in place, keeping its mark and place.
            if (rec == null) { Remember(ZDOMan.instance.GetZDO(id), account, name, creator); return; }
            rec.Account = account;
            rec.Name = name ?? "";
            rec.Creator = creator;
            rec.At = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _dirty = true;
        }

        public static void Forget(ZDOID id)
        {
            // Does nothing before the book is loaded.
            if (_book != null && _book.Forget(id.ToString())) _dirty = true;
        }

        public static void ForgetAccount(string account)
        {
            if (string.IsNullOrEmpty(account)) return;
            // Account and name are blanked on both current and old entries, but the records and
            // their places stay; the list is taken first, then the entries are changed.
            foreach (var rec in Book.ByMark.Values.Concat(Book.Old.Values).Where(x => x.Account == account).ToList())
            {
                rec.Account = "";
                rec.Name = "";
                _dirty = true;
            }
            // Saves at once; Flush returns early if nothing changed.
            Flush();
        }

        // key = sha256(salt "|" account), token = sha256(key "|" zdo id) cut to 24, all lower-case hex.
        public static string KeyOf(string account)
        {
            // An empty account gives an empty key.
            return string.IsNullOrEmpty(account) ? "" : Hash(Data.Salt + "|" + account);
        }

        public static string TokenFor(string key, ZDOID id)
        {
            // 24 hex characters are 96 bits of the digest.
            return string.IsNullOrEmpty(key) || id.IsNone() ? "" : Hash(key + "|" + id.ToString()).Substring(0, 24);
        }

        /// <summary>
        /// UTF-8 bytes, giving 64 lower-case hex characters.
        /// </summary>
        private static string Hash(string s)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")).ToArray());
        }

        // For tests: a record whose piece is not in the world.
        public static string TestAddStale(string prefab, Vector3 at, string account)
        {
            // The tick count, stepped past any id already bound, makes the id unique on each call,
            // and the "0:" prefix ties it to no real peer.
            long t = DateTime.UtcNow.Ticks;
            while (Book.MarkOf("0:" + t) != null) t++;
            var k = "0:" + t;   // a zdo that is not in this session's cache
            // The record stays bound to this id, so PruneStale keeps it until a later Reconcile
            // clears the bindings and finds it stale.
            Book.Remember(new WardPiece(k, prefab, at.x, at.y, at.z, "", 1L), account, "Stale", 1, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            _dirty = true;
            return Book.MarkOf(k);
        }

        // For tests: a version-1 entry.
        public static void TestAddOld(string key, string account, string name, long creator)
        {
            // Written straight into Old under the given key, with no place, so only TryOld can use
            // it.
            Book.Old[key] = new WardOwnerRecord { Account = account ?? "", Name = name ?? "", Creator = creator,
                At = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            _dirty = true;
        }

        /// <summary>
        /// A snapshot for status; a record's zdo is null when no piece is bound to its mark this
        /// session.
        /// </summary>
        public static object State()
        {
            return new
            {
                version = Data.Version, count = Book.Count, bound = Book.Bound, old = Book.Old.Count,
                backup = File.Exists(BackupPath), reconcile = LastReconcile,
                records = Book.ByMark.Select(kv => new
                {
                    mark = kv.Key, zdo = Book.ZdoOf(kv.Key), account = kv.Value.Account, name = kv.Value.Name,
                    creator = kv.Value.Creator, at = kv.Value.At,
                    prefab = kv.Value.Prefab, x = kv.Value.X, y = kv.Value.Y, z = kv.Value.Z
                }).ToArray()
            };
        }
    }
}
