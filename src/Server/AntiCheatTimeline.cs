using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimMMO.Server
{
    // =============================================================
    //  ANTI-CHEAT TIMELINE
    //
    //  Evidence, not a verdict on a player. Each verified save interval and
    //  each note (refusal, kick, incident, ...) becomes one JSON line. The
    //  lines are appended under config/ValheimMMO:
    //
    //      anticheat_timeline_<worldname>/<character>.<account>.jsonl
    //
    //  Notes that name no character go to "_.<account>.jsonl" instead.
    //  Every file is tallied per day and scored against what a normal hour
    //  at the character's level would earn. The scores feed the admin flag
    //  list and the timeline view.
    // =============================================================
    public static class AntiCheatTimeline
    {
        // days of history the timeline keeps
        public const int Days = 90;

        // pruning never leaves more than this many lines in a file: the
        // newest ones are kept
        public const int MaxPerFile = 8000;

        // a pending interval is written at least this often (game seconds)
        const float RoutineGap = 300f;
        // longer reasons are cut
        const int MaxWhy = 300;

        // Score thresholds: earnings ratio against a normal hour, a spike on a
        // single interval, the hours needed before ratios count, and the item
        // gains per interval that count as a jump.
        public const double RateFlag = 3d;
        public const double SpikeFlag = 10d;
        public const double MinHours = 0.25d;
        public const int RareJump = 3;
        public const int EpicJump = 2;
        // refusals from which the flag says "(many)"
        public const int RefusalFlag = 3;

        // ---- test handle: every save writes its own line ---------------------
        public static bool TestEverySave;

        const string DirPrefix = "anticheat_timeline_";

        static readonly JsonSerializerSettings LineSettings = new JsonSerializerSettings
        {
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore
        };
        /// <summary>
        /// Without a byte order mark. Load decodes raw bytes, so a mark ahead of the first '{'
        /// would make Parse drop that line.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        static readonly Regex Letters = new Regex("^[A-Za-z]{3,16}$");
        static readonly Regex AccountLike = new Regex(@"^[A-Za-z0-9_:\-./]{3,80}$");
        static readonly Dictionary<string, Open> OpenByName = new Dictionary<string, Open>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, CachedFile> Cache = new Dictionary<string, CachedFile>(StringComparer.OrdinalIgnoreCase);

        // ---- one line ------------------------------------------------------

        // One verified save, folded into the character's pending interval line.
        public static void OnGoodSave(string account, string name,
            SaveSummary before, SaveSummary now, float seconds,
            long creditGold, int creditRare, int creditEpic, long restedSpent, bool trusted, string why = null)
        {
            try
            {
                string path = PathFor(name, account);
                if (path == null || before == null || now == null) return;
                AntiCheat.QuestCredit(before, now, out int dRare, out long qgold, out long qxp, 0L, name);

                // A changed path (another world or another account under the same name) starts a
                // fresh interval. The old pending line stays behind in the replaced object.
                if (!OpenByName.TryGetValue(name, out Open open) || open.Path != path)
                    OpenByName[name] = open = new Open { Path = path };

                // a trusted save starts a line of its own
                if (trusted)
                    Flush(open);

                // Snapshot fields take the newest save's values. Delta fields add up across every
                // save folded into the same line.
                Entry e = open.Pending ?? new Entry { A = account, N = name };
                if (trusted) e.K = "trusted";
                e.T = Now;
                e.Lv = now.Level;
                e.Xp = now.Xp;
                e.G = now.Gold;
                e.R = now.RareItems;
                e.E = now.EpicItems;
                // Negative seconds count as zero.
                e.S += (long)Mathf.Max(0f, seconds);
                // Raw gold change, quest pay and credits included. GoldEarned takes them out when
                // the line is read.
                e.Dg += now.Gold - before.Gold;
                // total points across the level raises, so an hour that ended in
                // a new level is not read as a loss
                e.Dx += RestedServer.TotalXp(now.Level, now.Xp) - RestedServer.TotalXp(before.Level, before.Xp);
                e.Dr += now.RareItems - before.RareItems;
                e.De += now.EpicItems - before.EpicItems;
                e.Qg += qgold;
                e.Qx += qxp;
                e.Cg += creditGold;
                e.Cr += creditRare;
                e.Ce += creditEpic;
                e.Rx += Math.Max(0L, restedSpent);
                // which items changed between the two snapshots
                var changed = DupeWatch.Diff(before, now);
                if (changed.Count > 0) DupeWatch.Fold(e.It ?? (e.It = new Dictionary<string, int>(StringComparer.Ordinal)), changed);
                if (why != null) e.Why = Clean(why, MaxWhy);
                open.Pending = e;

                // what to write now: anything carrying weight, or RoutineGap
                // seconds passing; everything else folds into the pending line
                bool notable = trusted || now.Level != before.Level ||
                    qgold > 0 || qxp > 0 || creditGold > 0 || creditRare != 0 || creditEpic != 0 ||
                    now.RareItems != before.RareItems || now.EpicItems != before.EpicItems ||
                    Math.Abs(e.Dg) >= Math.Max(1L, Currency.Economy.Hour(now.Level) / 4L) ||
                    why != null ||
                    TestEverySave ||
                    Time.time - open.LastWritten >= RoutineGap;
                if (notable) Flush(open);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Anti-cheat timeline: " + ex.Message);
            }
            finally
            {
                // the duplicate check runs on every save, whatever happened above
                try { DupeWatch.Report(account, name, before, now, seconds, creditGold); }
                catch (Exception ex) { Plugin.Log.LogWarning("Dupe watch: " + ex.Message); }
            }
        }

        // ---- notes kept outside any save ------------------------------------

        // A handshake, a refused save, a kick, an incident: appended at once.
        // The line goes to the character's file only when the name is an
        // online record of that same account; otherwise it stays in the
        // account's own file and the name is quoted in the reason. claimed is
        // the inventory a handshake claimed, compared against before.
        public static void Note(string kind, string account, string character, string why,
            SaveSummary claimed = null, SaveSummary before = null)
        {
            try
            {
                string trust = character;
                // Only a name of 3 to 16 ASCII letters is looked up at all.
                var rec = Letters.IsMatch(trust ?? "") ? CharacterServer.ByName(trust) : null;
                // An account id that doesn't look like one is replaced by the record's account.
                // With no record it becomes null, PathFor returns null and nothing is written.
                if (!AccountLike.IsMatch(account ?? "")) account = rec?.Account;
                // A name that is not an online record of this same account goes to the account's
                // "_" file. The claimed name survives only inside the reason.
                if (rec == null || rec.Account != account)
                {
                    if (!string.IsNullOrEmpty(character)) why = "as \"" + Clean(character, 40) + "\": " + why;
                    character = "";
                } else character = rec.Name;
                string path = PathFor(character, account);
                if (path == null) return;
                // the pending interval lands before the note, so time order holds
                if (character.Length > 0 && OpenByName.TryGetValue(character, out Open open)) Flush(open);
                var e = new Entry { T = Now, K = kind, A = account, N = character, Why = Clean(why, MaxWhy) };
                if (claimed != null)
                {
                    e.Lv = claimed.Level; e.Xp = claimed.Xp;
                    e.G = claimed.Gold; e.R = claimed.RareItems; e.E = claimed.EpicItems;
                }
                if (claimed != null && before != null)
                    e.It = DupeWatch.Top(DupeWatch.Diff(before, claimed), DupeWatch.MaxItemsInLine);
                Append(path, e);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Anti-cheat timeline: " + ex.Message);
            }
        }

        // The character left: whatever interval is still pending reaches disk.
        public static void SessionEnded(string name)
        {
            if (name == null || !OpenByName.TryGetValue(name, out Open open)) return;
            try
            {
                Flush(open);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Anti-cheat timeline: " + ex.Message); }
            // The entry is removed even when the write failed.
            OpenByName.Remove(name);
        }

        // Every pending interval reaches disk; with forget the open intervals
        // are dropped as well.
        public static void FlushAll(bool forget = false)
        {
            if (OpenByName.Count == 0) return;
            foreach (var o in OpenByName.Values)
            {
                if (o.Pending != null) { var p = o.Pending; o.Pending = null; try { Append(o.Path, p); } catch (Exception ex) { Plugin.Log.LogWarning("Anti-cheat timeline: " + ex.Message); } }
            }
            // Only after every pending line was attempted.
            if (forget) OpenByName.Clear();
        }

        static void Flush(Open o)
        {
            if (o.Pending == null) return;
            var e = o.Pending;
            o.Pending = null;
            // Refreshing the write time here restarts the RoutineGap count.
            o.LastWritten = Time.time;
            Append(o.Path, e);
        }

        // ---- files ---------------------------------------------------------

        static void Append(string path, Entry e)
        {
            // Every line written keeps at most the 16 largest item changes.
            e.It = DupeWatch.Top(e.It, DupeWatch.MaxItemsInLine);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, JsonConvert.SerializeObject(e, LineSettings) + "\n", Utf8);
        }

        static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        static string Root { get { return Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"); } }

        static string SafeAccount(string account)
        {
            // Anything but letters, digits and underscore becomes '_'. For example, "ab:12-3"
            // becomes "ab_12_3".
            return Regex.Replace(account ?? "", @"[^0-9A-Za-z_]", "_");
        }

        // The directory of the world running now, or null between worlds.
        static string WorldDir()
        {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            return string.IsNullOrEmpty(world)
                ? null
                : Path.Combine(Root, DirPrefix + Regex.Replace(world, @"[^A-Za-z0-9_\-]", "_"));
        }

        // Characters are unique per world, so the account keeps two files apart
        // that carry the same name under two ids.
        static string PathFor(string name, string account)
        {
            string dir = WorldDir();
            if (dir == null || string.IsNullOrEmpty(account)) return null;
            // The name is lowercased. "Ragnar" with account "ab:1" gives "ragnar.ab_1.jsonl".
            return Path.Combine(dir, (string.IsNullOrEmpty(name) ? "_" : name.ToLowerInvariant()) + "." + SafeAccount(account) + ".jsonl");
        }

        static IEnumerable<string> AllDirs()
        {
            return Directory.Exists(Root) ? Directory.GetDirectories(Root, "anticheat_timeline_*") : new string[0];
        }

        // Whole valid lines of a file; a torn tail (the machine stopped
        // mid-write) simply does not parse and is left where it lies.
        static List<Entry> ReadAll(string path)
        {
            var list = new List<Entry>();
            if (!File.Exists(path)) return list;
            foreach (string line in File.ReadAllLines(path, Utf8))
            {
                var e = Parse(line);
                if (e != null) list.Add(e);
            }
            return list;
        }

        static Entry Parse(string line)
        {
            // A line that does not start with '{' is rejected without calling the parser.
            if (string.IsNullOrEmpty(line) || line[0] != '{') return null;
            try { return JsonConvert.DeserializeObject<Entry>(line); }
            catch (JsonException) { return null; }
        }

        // Control characters are dropped and the text is cut to max.
        static string Clean(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if (!char.IsControl(c)) sb.Append(c);
            string clean = sb.ToString();
            // Control characters are removed before the cut, so they never use up the max.
            return clean.Length <= max ? clean : clean.Substring(0, max);
        }

        // Everything older than cutoffUtc can go: an entry this old has nothing
        // left to say. Returns how many lines were dropped.
        public static int PruneOlderThan(DateTime cutoffUtc)
        {
            // Pending intervals reach disk first, so they are pruned along with everything else.
            FlushAll();
            // DateTimeOffset reads a DateTime of unspecified kind as local time. The cutoff is
            // exact only for a UTC value.
            long cutoff = new DateTimeOffset(cutoffUtc).ToUnixTimeSeconds();
            int dropped = 0;
            foreach (string dir in AllDirs())
                foreach (string file in Directory.GetFiles(dir, "*.jsonl"))
                {
                    string[] lines = File.ReadAllLines(file, Utf8);
                    // Lines that do not parse go too, together with those older than the cutoff.
                    var keep = lines.Where(l => { var e = Parse(l); return e != null && e.T >= cutoff; }).ToList();
                    // a hard ceiling as well as age; age comes first, so only
                    // the oldest of the remaining lines are discarded
                    if (keep.Count > MaxPerFile) keep = keep.Skip(keep.Count - MaxPerFile).ToList();
                    // Nothing dropped: the file and its cached offset stay as they were.
                    if (keep.Count == lines.Length) continue;
                    dropped += lines.Length - keep.Count;
                    // an empty file is no file
                    if (keep.Count == 0) { File.Delete(file); Core.AtomicFile.DeleteBackups(file); }
                    else using (Core.AtomicFile.Erasing()) Core.AtomicFile.WriteAllText(file, string.Join("\n", keep.ToArray()) + "\n");
                    // Offsets cached for the old content no longer point at line starts, so the
                    // cache entry goes.
                    Cache.Remove(file);
                }
            return dropped;
        }

        // Drops every timeline file of the account in every world, its open
        // intervals and its backups. Returns how many files were erased.
        public static int EraseAccount(string account)
        {
            if (string.IsNullOrEmpty(account)) return 0;
            string suffix = "." + SafeAccount(account) + ".jsonl";
            // Open intervals go first. A later flush would otherwise write their lines back into a
            // fresh file.
            foreach (var kv in OpenByName.Where(kv => kv.Value.Path.EndsWith(suffix, StringComparison.Ordinal)).ToList())
                OpenByName.Remove(kv.Key);
            int n = 0;
            foreach (string dir in AllDirs())
                foreach (string file in Directory.GetFiles(dir, "*.jsonl").Where(f => f.EndsWith(suffix, StringComparison.Ordinal)))
                {
                    File.Delete(file);
                    Core.AtomicFile.DeleteBackups(file);
                    Cache.Remove(file);
                    n++;
                }
            // ".bak" copies do not end in ".jsonl", so the search above misses them. They get a
            // pass of their own.
            foreach (string dir in AllDirs())
                foreach (string stash in Directory.GetFiles(dir, "*.jsonl.bak").Where(f => f.EndsWith(suffix + ".bak", StringComparison.Ordinal)))
                    try { File.Delete(stash); } catch (Exception) { }
            if (n > 0) Plugin.Log.LogInfo("Anti-cheat timeline: erased " + n + " files of account " + account);
            return n;
        }

        // What an interval earned once quest pay and login credits (for XP,
        // the rested pool's spend) are taken out; never negative.
        public static long GoldEarned(Entry e) { return Math.Max(0L, e.Dg - e.Qg - e.Cg); }
        public static long XpEarned(Entry e) { return Math.Max(0L, e.Dx - e.Qx - e.Rx); }

        // The gold the interval's play time earns at the economy's hourly rate
        // for the character's level.
        public static double NormalGoldOf(Entry e) { return e.S / 3600d * Currency.Economy.Hour(Math.Max(1, e.Lv)); }

        // earned over normal, but only for an interval at least RoutineGap
        // long with a normal above zero; otherwise 0
        public static double IntervalRatio(long earned, double normal, long seconds)
        { return seconds >= (long)RoutineGap && normal > 0 ? earned / normal : 0d; }

        // The XP the interval's play time is worth: one level's requirement
        // per hour at the character's level.
        public static double NormalXpOf(Entry e)
        { return e.S / 3600d * Progression.XpSystem.XpToNextRaw(Mathf.Clamp(e.Lv, 1, 59)); }

        // Rare or epic items gained beyond what credits explain.
        public static bool ItemJump(Entry e)
        { return e.Dr - e.Cr >= RareJump || e.De - e.Ce >= EpicJump; }

        // ---- who stands out -----------------------------------------------

        public static Summary Score(Tally t)
        {
            var s = new Summary
            {
                Hours = Math.Round(t.Seconds / 3600d, 2),
                GoldEarned = t.NetGold,
                XpEarned = t.NetXp,
                GoldRatio = t.NormalGold > 0d ? Math.Round(t.NetGold / t.NormalGold, 2) : 0d,
                XpRatio = t.NormalXp > 0d ? Math.Round(t.NetXp / t.NormalXp, 2) : 0d,
                PeakGold = Math.Round(t.PeakGold, 1),
                PeakXp = Math.Round(t.PeakXp, 1),
                Saves = t.Saves,
                ItemJumps = t.ItemJumps,
                Refusals = t.Refusals,
                Incidents = t.Incidents,
                Kicks = t.Kicks,
                Trusted = t.Trusted,
                Dupes = t.Dupes,
                Level = t.Level,
                LastSeen = t.LastT
            };
            var flags = new List<string>();
            double score = 0d;
            // ratios only count once enough time was played
            bool enough = t.Seconds / 3600d >= MinHours;
            if (enough && s.GoldRatio >= RateFlag)
            {
                // The ratio itself is added, so 4.2x adds 4.2.
                score += s.GoldRatio;
                flags.Add(string.Format("gold {0:0.#}x a normal hour", s.GoldRatio));
            }
            if (enough && s.XpRatio >= RateFlag)
            {
                score += s.XpRatio;
                flags.Add(string.Format("XP {0:0.#}x a normal hour", s.XpRatio));
            }
            // Peaks need no MinHours, since IntervalRatio already asks RoutineGap of a single
            // interval.
            if (s.PeakGold >= SpikeFlag)
            {
                score += 2d;
                flags.Add(string.Format("gold spike {0:0}x", s.PeakGold));
            }
            if (s.PeakXp >= SpikeFlag)
            {
                score += 2d;
                flags.Add(string.Format("XP spike {0:0}x", s.PeakXp));
            }
            if (s.ItemJumps > 0)
            {
                score += 2 * s.ItemJumps;
                flags.Add(Plural(s.ItemJumps, "item jump"));
            }
            if (s.Refusals > 0)
            {
                score += 3 * s.Refusals;
                // "(many)" changes only the label. Each refusal still adds 3.
                flags.Add(Plural(s.Refusals, "refused save") + (s.Refusals >= RefusalFlag ? " (many)" : ""));
            }
            if (s.Incidents > 0)
            {
                score += 2 * s.Incidents;
                flags.Add(Plural(s.Incidents, "incident"));
            }
            if (s.Kicks > 0)
            {
                score += 2 * s.Kicks;
                flags.Add(Plural(s.Kicks, "kick"));
            }
            if (s.Dupes > 0)
            {
                score += 4 * s.Dupes;
                flags.Add(Plural(s.Dupes, "possible dupe"));
            }
            s.Score = Math.Round(score, 1);
            s.Flags = flags.ToArray();
            return s;
        }

        static string Plural(int n, string what)
        {
            return string.Format("{0} {1}{2}", n, what, n == 1 ? "" : "s");
        }

        // Per-file tallies by day, read on from where the last call stopped;
        // a file that shrank is read again from the start. Only whole lines
        // are consumed.
        static CachedFile Load(string file)
        {
            var info = new FileInfo(file);
            // A file shorter than the offset was rewritten by pruning, so its tallies are rebuilt
            // from the first byte.
            if (!Cache.TryGetValue(file, out CachedFile cached) || info.Length < cached.Offset)
                Cache[file] = cached = new CachedFile();
            if (info.Length == cached.Offset) return cached;
            // Shared read lets appends and deletes elsewhere go on while the file is read.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Seek(cached.Offset, SeekOrigin.Begin);
                var buffer = new byte[info.Length - cached.Offset];
                int read = 0;
                while (read < buffer.Length)
                {
                    int got = stream.Read(buffer, read, buffer.Length - read);
                    if (got <= 0) break;
                    read += got;
                }
                int end = Array.LastIndexOf(buffer, (byte)'\n', Math.Max(0, read - 1));
                if (end < 0) return cached;
                foreach (string line in Utf8.GetString(buffer, 0, end).Split('\n'))
                {
                    var e = Parse(line.TrimEnd('\r'));
                    if (e == null) continue;
                    // The newest non-empty name wins, and so does the newest non-null account.
                    cached.Name = !string.IsNullOrEmpty(e.N) ? e.N : cached.Name ?? "";
                    cached.Account = e.A ?? cached.Account;
                    // Whole UTC days since the Unix epoch. T = 172800 falls on day 2.
                    long day = e.T / 86400L;
                    if (!cached.Days.TryGetValue(day, out Tally tally))
                        cached.Days[day] = tally = new Tally();
                    tally.Add(e);
                }
                cached.Offset += end + 1;
            }
            return cached;
        }

        // The save lines of the running world over the last days, for
        // characters that have a name.
        public static List<Entry> SaveLines(int days)
        {
            var list = new List<Entry>();
            string dir = WorldDir();
            if (dir == null || !Directory.Exists(dir)) return list;
            FlushAll();
            long from = Now - days * 86400L;
            foreach (string file in Directory.GetFiles(dir, "*.jsonl"))
            {
                // Only "save" lines with a name are returned. Trusted lines and notes are not.
                try { list.AddRange(ReadAll(file).Where(e => e.T >= from && e.K == "save" && !string.IsNullOrEmpty(e.N))); }
                catch (IOException) { }
            }
            return list;
        }

        // The running world's files ranked by score over the last days; with
        // all, files that scored nothing are listed too.
        public static object AdminFlags(int days, int limit, bool all)
        {
            // Throws when no world is running.
            string dir = WorldDir() ?? throw new InvalidOperationException("no world running");
            FlushAll();
            // Day numbers are inclusive. days = 1 is today only; days = 7 is today and the six
            // days before.
            long fromDay = Now / 86400L - (days - 1);
            var records = CharacterServer.All.ToList();
            var ranked = new List<KeyValuePair<double, object>>();
            int scanned = 0;
            if (Directory.Exists(dir))
            {
                foreach (string file in Directory.GetFiles(dir, "*.jsonl"))
                {
                    CachedFile cached;
                    try { cached = Load(file); }
                    catch (IOException) { continue; }
                    var tally = new Tally();
                    foreach (var day in cached.Days)
                        if (day.Key >= fromDay) tally.Merge(day.Value);
                    // No line of this file falls inside the window.
                    if (tally.LastT == 0L) continue;
                    scanned++;
                    Summary s = Score(tally);
                    // Only files that scored count as flagged, unless all is set.
                    if (!all && s.Score <= 0d) continue;
                    string name = cached.Name ?? "";
                    var rec = name.Length > 0
                        ? records.FirstOrDefault(x => x.Account == cached.Account && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                        : null;
                    // ties go to the one seen last
                    ranked.Add(new KeyValuePair<double, object>(s.Score + s.LastSeen * 1e-12, new
                    {
                        name,
                        account = cached.Account,
                        classId = rec?.ClassId,
                        level = rec != null ? rec.Level : s.Level,
                        gone = name.Length > 0 && rec == null,
                        strikes = rec != null ? rec.Strikes : 0,
                        summary = s,
                        lastIncident = AntiCheatIncidents.LastFor(name, cached.Account, fromDay * 86400L)
                    }));
                }
            }
            // The highest scores come first, cut to limit.
            object[] rows = ranked.OrderByDescending(x => x.Key).Take(limit).Select(x => x.Value).ToArray();
            return new
            {
                days,
                files = scanned,
                flagged = ranked.Count,
                rows,
                thresholds = new
                {
                    rate = RateFlag,
                    spike = SpikeFlag,
                    minHours = MinHours,
                    rareJump = RareJump,
                    epicJump = EpicJump,
                    refusals = RefusalFlag
                }
            };
        }

        // One character's (or, without a name, one account's) lines, newest
        // first, with a score over the last window days.
        public static object AdminTimeline(string name, string account, int limit = 300, int days = 90, int window = 7)
        {
            string dir = WorldDir() ?? throw new InvalidOperationException("no world running");
            FlushAll();
            var files = new List<string>();
            CharacterServer.Record rec = null;
            if (Directory.Exists(dir))
            {
                if (!string.IsNullOrEmpty(name))
                {
                    rec = CharacterServer.ByName(name);
                    // Lowercased to match the file names PathFor builds.
                    files.AddRange(Directory.GetFiles(dir, name.ToLowerInvariant() + ".*.jsonl"));
                    // Notes that could not be tied to a character sit in the account's "_" file.
                    if (rec != null) files.Add(Path.Combine(dir, "_." + SafeAccount(rec.Account) + ".jsonl"));
                }
                else files.AddRange(Directory.GetFiles(dir, "*." + SafeAccount(account) + ".jsonl"));
            }
            // days of zero or less reads every line.
            long from = days > 0 ? Now - days * 86400L : 0L;
            // The window starts at midnight UTC, window - 1 days before today.
            long windowFrom = (Now / 86400L - (window - 1)) * 86400L;
            // A file listed twice is read once.
            var entries = files.Distinct()
                .SelectMany(f => ReadAll(f))
                .Where(x => x.T >= from)
                .OrderByDescending(x => x.T)
                .ToList();
            var tally = new Tally();
            foreach (var e in entries.Where(x => x.T >= windowFrom)) tally.Add(e);
            return new
            {
                name = rec?.Name ?? name,
                account = rec?.Account ?? account ?? entries.Select(x => x.A).FirstOrDefault(),
                classId = rec?.ClassId,
                level = rec?.Level,
                strikes = rec?.Strikes,
                names = entries.Select(x => x.N).Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                lines = entries.Count,
                days,
                window,
                kept = Days,
                summary = Score(tally),
                rows = entries.Take(limit).Select(x => Row(x)).ToArray()
            };
        }

        static object Row(Entry e)
        {
            // Trusted lines show as saves here, while Tally counts earnings only from "save"
            // lines.
            bool save = e.K == "save" || e.K == "trusted";
            long earnedGold = GoldEarned(e);
            long earnedXp = XpEarned(e);
            double normalGold = NormalGoldOf(e);
            double normalXp = NormalXpOf(e);
            return new
            {
                t = e.T,
                k = e.K,
                n = e.N ?? "",
                lv = e.Lv,
                xp = e.Xp,
                totalXp = save || e.Lv > 0 ? RestedServer.TotalXp(e.Lv, e.Xp) : 0L,
                g = e.G,
                r = e.R,
                e = e.E,
                s = e.S,
                dg = e.Dg,
                dx = e.Dx,
                dr = e.Dr,
                de = e.De,
                qg = e.Qg,
                qx = e.Qx,
                cg = e.Cg,
                cr = e.Cr,
                ce = e.Ce,
                rx = e.Rx,
                why = e.Why,
                it = e.It,
                goldRatio = save && e.S >= 60L && normalGold > 0d ? Math.Round(earnedGold / normalGold, 2) : (double?)null,
                xpRatio = save && e.S >= 60L && normalXp > 0d ? Math.Round(earnedXp / normalXp, 2) : (double?)null,
                itemJump = save && ItemJump(e)
            };
        }

        public static void TestAppend(Entry e)
        {
            string path = PathFor(e.N, e.A);
            if (path == null) throw new InvalidOperationException("no world running");
            // A zero time is taken as now.
            if (e.T == 0L) e.T = Now;
            Append(path, e);
        }

        public class Entry
        {
            [JsonProperty("t")] public long T;
            [JsonProperty("a")] public string A;
            // empty on a note that could not be tied to a character
            [JsonProperty("n")] public string N;
            [JsonProperty("lv")] public int Lv;
            [JsonProperty("xp")] public long Xp;
            [JsonProperty("g")] public long G;
            [JsonProperty("r")] public int R;
            [JsonProperty("e")] public int E;
            [JsonProperty("s")] public long S;
            [JsonProperty("dg")] public long Dg;
            // value of the change in levels (points have a different cap at
            // every level, so summing raw xp would call a level-up a drain)
            [JsonProperty("dx")] public long Dx;
            [JsonProperty("dr")] public int Dr;
            [JsonProperty("de")] public int De;
            // what the quest path paid between the two saves
            // (AntiCheat.QuestCredit), subtracted when the change is read as
            // progress
            [JsonProperty("qg")] public long Qg;
            [JsonProperty("qx")] public long Qx;
            // credits the caller handed in with the save, the same subtraction
            [JsonProperty("cg")] public long Cg;
            [JsonProperty("cr")] public int Cr;
            [JsonProperty("ce")] public int Ce;
            // rested points spent, taken out of the earned XP
            [JsonProperty("rx")] public long Rx;
            // which items changed, largest first
            [JsonProperty("it")] public Dictionary<string, int> It;
            [JsonProperty("why")] public string Why;
            // "save" (verified interval), "trusted", or the kind a note names,
            // such as "refused", "kick", "flag", "escrow" or "dupe"
            [JsonProperty("k")] public string K = "save";
        }

        class Open
        {
            public string Path;
            public Entry Pending;
            /// <summary>
            /// Far in the past, so the first save after an interval is opened always counts as a
            /// routine write.
            /// </summary>
            public float LastWritten = -1e9f;
        }

        // Counts and sums over a set of lines: one day of one file, or a
        // window folded from days.
        public class Tally
        {
            public long Seconds, NetGold, NetXp, LastT, LevelT;
            public double NormalGold, NormalXp;
            public double PeakGold, PeakXp;
            public int Saves, ItemJumps, Refusals, Incidents, Kicks, Trusted, Level, Dupes;

            public void Add(Entry e)
            {
                LastT = Math.Max(LastT, e.T);
                switch (e.K)
                {
                    case "save":
                        Saves++;
                        Seconds += e.S;
                        NetGold += GoldEarned(e);
                        NormalGold += NormalGoldOf(e);
                        PeakGold = Math.Max(PeakGold, IntervalRatio(GoldEarned(e), NormalGoldOf(e), e.S));
                        NetXp += XpEarned(e);
                        NormalXp += NormalXpOf(e);
                        PeakXp = Math.Max(PeakXp, IntervalRatio(XpEarned(e), NormalXpOf(e), e.S));
                        if (ItemJump(e)) ItemJumps++;
                        break;
                    case "trusted": Trusted++; break;
                    case "refused": Refusals++; break;
                    // Kicks whose reason starts with "admin:" are not counted.
                    case "kick": if (!(e.Why ?? "").StartsWith("admin:")) Kicks++; break;
                    case "flag": Incidents++; break;
                    case "escrow": Incidents++; break;
                    case "dupe": Dupes++; break;
                }
                // Only save and trusted lines set the level. With equal times the later line wins.
                if (e.K == "save" || e.K == "trusted")
                    if (e.T >= LevelT) { LevelT = e.T; Level = e.Lv; }
            }

            // adds another tally into this one; the newer level landmark wins
            public void Merge(Tally o)
            {
                Seconds += o.Seconds; NetGold += o.NetGold; NetXp += o.NetXp;
                NormalGold += o.NormalGold; NormalXp += o.NormalXp;
                PeakGold = Math.Max(PeakGold, o.PeakGold);
                PeakXp = Math.Max(PeakXp, o.PeakXp);
                Saves += o.Saves; ItemJumps += o.ItemJumps; Refusals += o.Refusals;
                Incidents += o.Incidents; Kicks += o.Kicks; Trusted += o.Trusted; Dupes += o.Dupes;
                LastT = Math.Max(LastT, o.LastT);
                // On equal times the merged tally's level wins.
                if (o.LevelT >= LevelT) { LevelT = o.LevelT; Level = o.Level; }
            }
        }

        public class Summary
        {
            [JsonProperty("hours")] public double Hours;
            [JsonProperty("goldRatio")] public double GoldRatio;
            [JsonProperty("xpRatio")] public double XpRatio;
            [JsonProperty("peakGold")] public double PeakGold;
            [JsonProperty("peakXp")] public double PeakXp;
            [JsonProperty("goldEarned")] public long GoldEarned;
            [JsonProperty("xpEarned")] public long XpEarned;
            [JsonProperty("lastSeen")] public long LastSeen;
            [JsonProperty("saves")] public int Saves;
            [JsonProperty("itemJumps")] public int ItemJumps;
            [JsonProperty("refusals")] public int Refusals;
            [JsonProperty("incidents")] public int Incidents;
            [JsonProperty("kicks")] public int Kicks;
            [JsonProperty("trusted")] public int Trusted;
            [JsonProperty("dupes")] public int Dupes;
            [JsonProperty("level")] public int Level;
            [JsonProperty("score")] public double Score;
            [JsonProperty("flags")] public string[] Flags;
        }

        class CachedFile
        {
            public long Offset;
            public string Name;
            public string Account;
            /// <summary>
            /// Keyed by day number, oldest first.
            /// </summary>
            public SortedDictionary<long, Tally> Days = new SortedDictionary<long, Tally>();
        }
    }
}
