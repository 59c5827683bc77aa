using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Bank;

namespace ValheimMMO.Guilds
{
    /// <summary>
    /// The guild vault's whole stored shape.
    /// </summary>
    public class GuildVault
    {
        public long GuildCreated;
        public int Seq;
        public long Updated;
        public string Guild = "";
        public List<VaultTab> Tabs = new List<VaultTab>();
        /// <summary>One row per rank: own caps, with that rank's tab right on each tab.</summary>
        public List<RankRights> Rights = new List<RankRights>();
        /// <summary>Today's take per account.</summary>
        public Dictionary<string, VaultUse> Use = new Dictionary<string, VaultUse>();
        /// <summary>Newest last; pruned to the keep window so the file stays small.</summary>
        public List<VaultLogLine> Log = new List<VaultLogLine>();
        /// <summary>The copper account (copper in, out, repairs), one per guild and
        /// kept away from the item <see cref="Log"/> so neither page drowns the other.</summary>
        public List<VaultLogLine> Money = new List<VaultLogLine>();
        /// <summary>
        /// UTC seconds the guild was dissolved; zero while it stands.
        /// </summary>
        public long Disbanded;
        /// <summary>
        /// Where the copper the vault held went when it was dissolved; empty otherwise.
        /// </summary>
        public string DisbandedTo = "";
    }

    public class VaultTab
    {
        public string Name = "";
        public int Rows = 7;
        public bool Open = true;
        public List<BankItem> Items = new List<BankItem>();
    }

    public class RankRights
    {
        /// <summary>What this rank may do on each tab.</summary>
        public List<TabRights> Tabs = new List<TabRights>();
        /// <summary>Whole copper a day this rank may pull; -1 unlimited, 0 none.</summary>
        public long CopperPerDay;
        public long RepairPerDay;
        public RankRights Copy()
        {
            return new RankRights
            {
                Tabs = Tabs.Select(t => t.Copy()).ToList(),
                CopperPerDay = CopperPerDay, RepairPerDay = RepairPerDay
            };
        }
    }

    public class TabRights
    {
        public bool View = true;
        /// <summary>Whether this rank may put items into the tab.</summary>
        public bool Deposit = true;
        /// <summary>Whole stacks a day this rank may pull from this tab; -1 unlimited, 0 none.</summary>
        public int StacksPerDay;
        public TabRights Copy() { return new TabRights { View = View, Deposit = Deposit, StacksPerDay = StacksPerDay }; }
    }

    public class VaultUse
    {
        public long Day;
        /// <summary>Stacks taken per tab: the same unit as the item cap, any size of stack.</summary>
        public Dictionary<int, int> Stacks = new Dictionary<int, int>();
        /// <summary>Whole copper pulled out.</summary>
        public long Copper;
        /// <summary>Copper spent on repairs.</summary>
        public long Repair;
    }

    public class VaultLogLine
    {
        public long T;
        public string Name = "";
        /// <summary>What happened: one stack withdrawn, one deposited, copper taken out, a tab bought, a rank set.</summary>
        public string Text = "";
        /// <summary>
        /// Item-log rows: "in" deposit, "out" withdrawal, "tab" bought tab, "rank" rights change.
        /// Money-log rows add "repair" and carry the amount in <see cref="Copper"/> instead.
        /// </summary>
        public string Kind = "";
        /// <summary>The stored tab an item line is about.</summary>
        public int Tab = -1;
        /// <summary>Copper, on money-log lines only.</summary>
        public long Copper;
    }

    public class GuildVaultBatch : BankBatch
    {
        public int Tab;
    }

    /// <summary>
    /// What one batch means for the stat counters: stacks and counts, leaving copper to the caller.
    /// </summary>
    public class VaultMove
    {
        public VaultMoveKind Kind;
        /// <summary>Whole stacks taken out of the vault.</summary>
        public int TakenStacks;
        /// <summary>Items taken out of the vault, for "items taken from the vault".</summary>
        public int TakenUnits;
    }

    /// <summary>
    /// The vault's deposit-and-take rule, shared so every side checks a batch the same way:
    /// take out whatever was taken, then put each stack down in its slot without touching
    /// another stack.
    /// </summary>
    public static class GuildBankRules
    {
        public const int Width = 14;
        public const int Rows = 7;
        public const int MaxTabs = 8;
        public const int PaidTabs = 6;
        public const int MaxBatch = 200;
        public const int MaxStacksPerDay = 100000;
        public const long MaxCopperPerDay = 100000000L;
        /// <summary>A tab name is letters, digits, spaces and the odd punctuation people type.</summary>
        public const int MaxTabName = 20;

        /// <summary>Days run from this offset, not from UTC midnight.</summary>
        public static long ResetOffset;

        public static long DayOf(long unix)
        {
            // A time at or before zero is day 0, and so is any time before the offset. With
            // ResetOffset 3600, unix 90000 gives (90000 - 3600) / 86400 = day 1, so the day turns
            // at 01:00 UTC.
            return unix <= 0 ? 0 : Math.Max(0, unix - ResetOffset) / 86400;
        }

        /// <summary>The presets, first ranks unlimited and shrinking down to none.</summary>
        public static readonly long[] DefaultStacks = { -1, -1, 10, 3, 0 };
        public static readonly long[] DefaultCopper = { -1, -1, 50, 0, 0 };
        public static readonly long[] DefaultRepair = { -1, 5000, 2000, 500, 0 };
        /// <summary>Prices of the paid tabs, in order.</summary>
        public static readonly long[] DefaultTabPrices = { 10000, 30000, 80000, 200000, 500000 };

        /// <summary>Why an item may not go into the vault, or null when it may.</summary>
        public static Func<BankItem, string> DepositBlock = item =>
        {
            // An item is blocked when it is bound to someone or its data marks it "BoP".
            if (item.BoundTo == null && (item.Data == null || !item.Data.TryGetValue("ValheimMMO.Bind", out string bind) || bind != "BoP"))
                return null;
            return "Soulbound items can't go into the guild vault.";
        };

        /// <summary>A comma list with a fallback for the blanks, so a half-edited setting still loads.</summary>
        public static long[] ParseList(string csv, long[] fallback)
        {
            string[] parts = (csv ?? "").Split(',');
            // The result is never shorter than the fallback, so every preset rank keeps a value.
            long[] res = new long[Math.Max(parts.Length, fallback.Length)];
            for (int i = 0; i < res.Length; i++)
            {
                // Blank or unparsable entries fall back by position, and positions past the
                // fallback take its last value. "5,,x" with fallback {1, 2, 3, 4} gives {5, 2, 3,
                // 4}. A null csv reads as one blank entry.
                if (i < parts.Length && long.TryParse(parts[i].Trim(), out long v)) res[i] = v;
                else res[i] = i < fallback.Length ? fallback[i]
                    : fallback.Length > 0 ? fallback[fallback.Length - 1] : 0;
            }
            return res;
        }

        /// <summary>
        /// A fresh vault with one open tab and every rank laid out: ranks past the end of the
        /// configured lists take the last value.
        /// </summary>
        public static GuildVault NewVault(string guild, long created, int ranks, long[] stacks, long[] copper, long[] repair, long now)
        {
            GuildVault v = new GuildVault { Guild = guild, GuildCreated = created, Updated = now };
            v.Tabs.Add(new VaultTab { Name = "Vault" });
            Shape(v, ranks, stacks, copper, repair);
            return v;
        }

        /// <summary>
        /// Bring a vault up to the current shape: the fixed tab count, one row per current rank
        /// with a right per tab, and the leader's row unlimited.
        /// </summary>
        public static void Shape(GuildVault v, int ranks, long[] stacks, long[] copper, long[] repair)
        {
            if (v.Tabs == null) v.Tabs = new List<VaultTab>();
            if (v.Tabs.Count == 0) v.Tabs.Add(new VaultTab { Name = "Vault" });
            while (v.Tabs.Count < MaxTabs) v.Tabs.Add(new VaultTab { Name = "Tab " + (v.Tabs.Count + 1), Open = false });
            if (v.Tabs.Count > MaxTabs) v.Tabs.RemoveRange(MaxTabs, v.Tabs.Count - MaxTabs);
            foreach (VaultTab t in v.Tabs) t.Rows = Rows; // one slot grid for every tab
            // This reopens tab 0 even if stored data had closed it.
            v.Tabs[0].Open = true;                        // the first one is never the kind that closes
            if (v.Money == null) v.Money = new List<VaultLogLine>();
            if (v.Rights == null) v.Rights = new List<RankRights>();
            while (v.Rights.Count < ranks)
                v.Rights.Add(new RankRights { CopperPerDay = At(copper, v.Rights.Count), RepairPerDay = At(repair, v.Rights.Count) });
            for (int r = 0; r < v.Rights.Count; r++)
            {
                // A null row in stored data is rebuilt from the presets rather than skipped.
                RankRights rr = v.Rights[r] ?? (v.Rights[r] = new RankRights
                {
                    CopperPerDay = At(copper, r), RepairPerDay = At(repair, r)
                });
                if (rr.Tabs == null) rr.Tabs = new List<TabRights>();
                while (rr.Tabs.Count < v.Tabs.Count) rr.Tabs.Add(new TabRights { StacksPerDay = (int)Math.Max(-1, Math.Min(MaxStacksPerDay, At(stacks, r))) });
                // Rights per tab are trimmed so each index lines up with a stored tab.
                if (rr.Tabs.Count > v.Tabs.Count) rr.Tabs.RemoveRange(v.Tabs.Count, rr.Tabs.Count - v.Tabs.Count);
                if (r == 0) // the leader signs the vault off: no money cap, and everything reachable
                {
                    // This runs on every Shape, so anything stored for rank 0 is overwritten back
                    // to unlimited.
                    rr.CopperPerDay = rr.RepairPerDay = -1;
                    foreach (TabRights t in rr.Tabs) { t.View = true; t.Deposit = true; t.StacksPerDay = -1; }
                }
            }
        }

        /// <summary>
        /// An index past the end takes the last value, and an empty list gives 0. At({-1, 5000,
        /// 2000, 500, 0}, 7) is 0.
        /// </summary>
        private static long At(long[] list, int i) { return list.Length == 0 ? 0 : list[Math.Max(0, Math.Min(i, list.Length - 1))]; }

        public static bool IsOpen(GuildVault v, int tab) { return tab >= 0 && tab < v.Tabs.Count && v.Tabs[tab].Open; }

        public static TabRights RightsOf(GuildVault v, int rank, int tab)
        {
            // Ranks past the last row read the last row. A closed or missing tab gives no view, no
            // deposit and 0 stacks.
            if (v.Rights.Count == 0 || !IsOpen(v, tab)) return new TabRights { View = false, Deposit = false };
            RankRights rr = v.Rights[Math.Max(0, Math.Min(rank, v.Rights.Count - 1))];
            return tab >= rr.Tabs.Count ? new TabRights { View = false, Deposit = false } : rr.Tabs[tab];
        }

        public static long CopperRightOf(GuildVault v, int rank)
        {
            return v.Rights.Count == 0 ? 0 : v.Rights[Math.Max(0, Math.Min(rank, v.Rights.Count - 1))].CopperPerDay;
        }

        public static long RepairRightOf(GuildVault v, int rank)
        {
            return v.Rights.Count == 0 ? 0 : v.Rights[Math.Max(0, Math.Min(rank, v.Rights.Count - 1))].RepairPerDay;
        }

        /// <summary>
        /// What a packed-up batch does to the stats: the net of what it takes out and what it
        /// puts in, per kind of item, and the stacks the same way.
        /// </summary>
        public static VaultMove Classify(BankBatch batch)
        {
            Dictionary<string, long> net = new Dictionary<string, long>(StringComparer.Ordinal);
            Dictionary<string, int> slots = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (BankItem i in batch.Withdraw)
            {
                string key = i.KindKey();
                net[key] = (net.TryGetValue(key, out long n) ? n : 0) + i.Stack;
                slots[key] = (slots.TryGetValue(key, out int s) ? s : 0) + 1;
            }

            foreach (BankItem i in batch.Store)
            {
                string key = i.KindKey();
                net[key] = (net.TryGetValue(key, out long n) ? n : 0) - i.Stack;
                slots[key] = (slots.TryGetValue(key, out int s) ? s : 0) - 1;
            }

            bool parkedSome = net.Values.Any(n => n < 0);
            bool clearedSome = net.Values.Any(n => n > 0);
            // Net per kind is units withdrawn minus units stored. Only kinds with a positive net
            // count. Each of those counts its net slot change, but never less than one stack.
            // Withdrawing Wood 50 from one slot and storing Wood 20 in two slots nets 10 units and
            // -1 slots, which counts as 1 stack and 10 units.
            long taken = net.Where(kv => kv.Value > 0).Sum(kv => Math.Max(1, slots.TryGetValue(kv.Key, out int s) ? s : 1));
            long units = net.Where(kv => kv.Value > 0).Sum(kv => kv.Value);
            return new VaultMove { Kind = parkedSome && clearedSome ? VaultMoveKind.Moved
                    : parkedSome ? VaultMoveKind.Stored : clearedSome ? VaultMoveKind.Taken : VaultMoveKind.None,
                TakenUnits = (int)Math.Min(int.MaxValue, units), TakenStacks = (int)Math.Min(int.MaxValue, taken) };
        }

        public static string Apply(List<BankItem> items, int rows, BankBatch batch, Func<string, int> maxStack)
        {
            // Takes run before stores, so a slot emptied by this batch can be refilled by the same
            // batch. Any error return leaves the earlier steps already applied to items.
            BankItem At(int x, int y) { return items.FirstOrDefault(j => j.X == x && j.Y == y); }
            if (batch.Empty) return null;
            // The limit counts takes and stores together, and is checked before anything changes.
            if (batch.Withdraw.Count + batch.Store.Count > MaxBatch) return "Too many changes at once.";
            foreach (BankItem w in batch.Withdraw) // the takes first
            {
                if (w == null) return "Bad item.";
                BankItem cur = At(w.X, w.Y);
                if (cur == null || !cur.SameKind(w) || w.Stack <= 0 || cur.Stack < w.Stack)
                    return "The vault changed meanwhile; try again.";
                cur.Stack -= w.Stack;
                // An emptied stack is dropped so At no longer finds it and the slot reads free for
                // the stores below.
                if (cur.Stack == 0) items.Remove(cur);
            }

            // Then add each stack in place
            foreach (BankItem b in batch.Store)
            {
                if (b == null) return "Bad item.";
                // Rows comes from the caller; Width is fixed for every tab.
                if (b.X < 0 || b.X >= Width || b.Y < 0 || b.Y >= rows) return "That slot is outside this tab."; // don't let a stack vanish
                if (b.Stack <= 0 || string.IsNullOrEmpty(b.Prefab)) return "Bad item.";
                // Items with null data or more than 64 data entries are refused.
                if (b.Data == null || b.Data.Count > 64) return "Bad item data.";
                string block = DepositBlock == null ? null : DepositBlock(b);
                if (block != null) return block;
                int max = maxStack(b.Prefab);
                // A max of zero or less is how maxStack reports an item it doesn't know.
                if (max <= 0) return "Unknown item '" + b.Prefab + "'.";
                BankItem cur = At(b.X, b.Y);
                if (cur == null)
                {
                    if (b.Stack > max) return "Stack too large.";
                    items.Add(b.Copy(b.Stack));
                }
                else if (cur.SameKind(b) && (long)cur.Stack + (long)b.Stack <= max)
                    cur.Stack += b.Stack;
                else return "That slot is taken; try again.";
            }

            return null;
        }

        public static List<BankItem> CopyItems(IEnumerable<BankItem> items)
        {
            return items.Select(i => i.Copy(i.Stack)).ToList();
        }

        public static VaultUse UseOf(GuildVault v, string account, long now)
        {
            long day = DayOf(now);
            // A missing, null or stale entry is replaced by a fresh one for today, so counts
            // restart at the day boundary.
            if (!v.Use.TryGetValue(account, out VaultUse u) || u == null || u.Day != day)
                v.Use[account] = u = new VaultUse { Day = day };
            return u;
        }

        private static VaultUse Today(GuildVault v, string account, long now)
        {
            // Read only, unlike UseOf, so checking a cap never adds an entry to Use.
            return v.Use.TryGetValue(account, out VaultUse u) && u != null && u.Day == DayOf(now) ? u : null;
        }

        /// <summary>Stacks still allowed out of a tab today, net of today's takes; -1 unlimited.</summary>
        public static int StacksLeft(GuildVault v, string account, int rank, int tab, long now, int reserved = 0)
        {
            int cap = RightsOf(v, rank, tab).StacksPerDay;
            if (cap < 0) return -1;
            VaultUse u = Today(v, account, now);
            int used = u != null && u.Stacks.TryGetValue(tab, out int s) ? s : 0;
            // Reserved is held back on top of today's use. Cap 10, used 7, reserved 2 leaves 1.
            // The result never drops below zero.
            return Math.Max(0, cap - used - reserved);
        }

        /// <summary>Copper still allowed out today; -1 unlimited.</summary>
        public static long CopperLeft(GuildVault v, string account, int rank, long now)
        {
            long cap = CopperRightOf(v, rank);
            return cap < 0 ? -1 : Math.Max(0, cap - (Today(v, account, now)?.Copper ?? 0));
        }

        public static long RepairLeft(GuildVault v, string account, int rank, long now)
        {
            long cap = RepairRightOf(v, rank);
            return cap < 0 ? -1 : Math.Max(0, cap - (Today(v, account, now)?.Repair ?? 0));
        }

        public static void CountStacks(GuildVault v, string account, int tab, int stacks, long now)
        {
            VaultUse u = UseOf(v, account, now);
            u.Stacks[tab] = (u.Stacks.TryGetValue(tab, out int s) ? s : 0) + stacks;
        }

        public static void CountCopper(GuildVault v, string account, long copper, long now)
        {
            UseOf(v, account, now).Copper += copper;
        }

        public static void CountRepair(GuildVault v, string account, long copper, long now)
        {
            UseOf(v, account, now).Repair += copper;
        }

        /// <summary>
        /// How many of a repair bill (one price per worn item, in slot order) actually fit what's
        /// left of the day's allowance and the treasury, and what they come to. Takes the prefix
        /// that fits rather than skimming around the items too dear for the remaining day: an
        /// allowance of "up to so much a day" is spent as far as it reaches, whatever the last
        /// item in the bill costs.
        /// </summary>
        public static int RepairsThatFit(long[] prices, long allowanceLeft, long treasury, out long total)
        {
            total = 0;
            int done = 0;
            foreach (long p in prices)
            {
                if (p <= 0) { done++; continue; }
                // Free items (price zero or less) always count and cost nothing. The first paid
                // item that would pass the treasury or a non-negative allowance stops the run,
                // even if later items would fit. Prices {300, 0, 800, 200} with allowance 1000
                // give done 2 and total 300.
                if (total + p > treasury || (allowanceLeft >= 0 && total + p > allowanceLeft)) break;
                total += p;
                done++;
            }

            return done;
        }

        /// <summary>What is left of a new member's waiting period, in seconds; 0 once it's up.</summary>
        public static long ProbationLeft(long joined, long now, double hours)
        {
            if (hours <= 0 || joined <= 0) return 0;
            // Hours may be fractional: 1.5 hours is 5400 seconds past joining.
            long end = joined + (long)(hours * 3600);
            return Math.Max(0, end - now);
        }

        /// <summary>Add a line and cut the log to its keep window and size, newest always at the end.</summary>
        public static void AddLog(GuildVault v, VaultLogLine line, long now, int keepDays, int max)
        {
            v.Log.Add(line);
            Prune(v, now, keepDays, max);
        }

        /// <summary>Add a line to the money log and cut it to the same window and size as the item log.</summary>
        public static void AddMoney(GuildVault v, VaultLogLine line, long now, int keepDays, int max)
        {
            if (v.Money == null) v.Money = new List<VaultLogLine>();
            v.Money.Add(line);
            Prune(v, now, keepDays, max);
        }

        public static void Prune(GuildVault v, long now, int keepDays, int max)
        {
            // KeepDays and max are each at least 1, and both logs share one cutoff.
            long oldest = now - Math.Max(1, keepDays) * 86400L;
            v.Log.RemoveAll(l => l == null || l.T < oldest);
            // The newest lines are at the end, so RemoveRange(0, ...) drops the oldest. With max
            // 500 and 503 lines, the first 3 go.
            if (v.Log.Count > Math.Max(1, max)) v.Log.RemoveRange(0, v.Log.Count - Math.Max(1, max));
            if (v.Money != null)
            {
                v.Money.RemoveAll(l => l == null || l.T < oldest);
                if (v.Money.Count > Math.Max(1, max)) v.Money.RemoveRange(0, v.Money.Count - Math.Max(1, max));
            }

            // Only today's use matters for a cap, so older days go rather than pile up
            long today = DayOf(now);
            // Keys are copied out with ToList first, since Use can't be changed while it is being
            // enumerated.
            foreach (string k in v.Use.Where(kv => kv.Value == null || kv.Value.Day < today).Select(kv => kv.Key).ToList())
                v.Use.Remove(k);
        }

        /// <summary>
        /// Filter shared by both logs: lines by that member, or naming them in the text.
        /// </summary>
        private static IEnumerable<VaultLogLine> ByMember(IEnumerable<VaultLogLine> q, string member)
        {
            // The text match is a case-insensitive substring, so a short name also matches lines
            // naming a longer one that contains it.
            return string.IsNullOrEmpty(member) ? q
                : q.Where(l => string.Equals(l.Name, member, StringComparison.OrdinalIgnoreCase)
                    || (l.Text ?? "").IndexOf(member, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>A page of the log (newest first) for the rights panel, member- and tab-filtered. Items only.</summary>
        public static List<VaultLogLine> Page(GuildVault v, string member, int tab, int page, int size, out int total)
        {
            // The log is stored newest last, so it is reversed to page newest first. A negative
            // page reads as page 0.
            IEnumerable<VaultLogLine> q = ByMember(v.Log.AsEnumerable().Reverse(), member);
            if (tab >= 0) q = q.Where(l => l.Tab == tab);
            List<VaultLogLine> all = q.ToList();
            total = all.Count;
            return all.Skip(Math.Max(0, page) * size).Take(size).ToList();
        }

        /// <summary>A page of the money log (newest first), member-filtered.</summary>
        public static List<VaultLogLine> MoneyPage(GuildVault v, string member, int page, int size, out int total)
        {
            List<VaultLogLine> all = ByMember((v.Money ?? new List<VaultLogLine>()).AsEnumerable().Reverse(), member).ToList();
            total = all.Count;
            return all.Skip(Math.Max(0, page) * size).Take(size).ToList();
        }

        /// <summary>In, out, and repairs across the whole money log (or one member's lines), for the window's totals.</summary>
        public static void MoneySums(GuildVault v, string member, out long copperIn, out long copperOut, out long repairs)
        {
            copperIn = copperOut = repairs = 0;
            foreach (VaultLogLine l in ByMember(v.Money ?? new List<VaultLogLine>(), member))
            {
                // Tab purchases count as copper out, and kinds not named here are left out of
                // every sum.
                if (l.Kind == "in") copperIn += l.Copper;
                else if (l.Kind == "repair") repairs += l.Copper;
                else if (l.Kind == "out" || l.Kind == "tab") copperOut += l.Copper;
            }
        }

        /// <summary>
        /// Index of the next paid tab to open, in order, or -1 when all of them are open.
        /// </summary>
        public static int NextTabIndex(GuildVault v)
        {
            // Tab 0 is free and always open. Paid tabs are 1 to PaidTabs - 1, in order, and the
            // tabs after them are milestone tabs.
            for (int i = 1; i < PaidTabs && i < v.Tabs.Count; i++) if (!v.Tabs[i].Open) return i;
            return -1;
        }

        public static long NextTabPrice(GuildVault v, long[] prices)
        {
            int i = NextTabIndex(v);
            // Tab i costs prices[i - 1], so tab 1 costs the first price. A paid tab never costs
            // less than 1, so 0 can only mean there is no next tab.
            return i >= 0 ? Math.Max(1, At(prices, i - 1)) : 0;
        }

        /// <summary>
        /// Tabs PaidTabs to MaxTabs - 1 are the milestone tabs, and NextTabIndex never offers them
        /// for sale.
        /// </summary>
        public static bool IsMilestoneTab(int tab) { return tab >= PaidTabs && tab < MaxTabs; }

        /// <summary>An officer edits the ranks below their own; the leader's row is fixed.</summary>
        public static bool CanEditRights(int editor, int target, int officerRank)
        {
            // Lower numbers are higher ranks and rank 0 is never editable. With officerRank 2,
            // editor 1 may edit ranks 2 and up, while editor 3 may edit nothing.
            return editor <= officerRank && target > editor && target > 0;
        }

        /// <summary>A tab name the name policy passes: ASCII letters and digits, spaces, apostrophes and hyphens, 1 to 20 characters.</summary>
        public static string CleanTabName(string name)
        {
            string n = (name ?? "").Trim();
            if (n.Length < 1 || n.Length > MaxTabName) return null;
            // char.IsLetterOrDigit also accepts non-ASCII letters, which is why ch >= 128 is
            // rejected separately.
            foreach (char ch in n) if ((!char.IsLetterOrDigit(ch) || ch >= 128) && ch != ' ' && ch != '\'' && ch != '-') return null;
            return n.Contains("  ") ? null : n; // no double spaces reading as blank gaps in a name
        }

        /// <summary>
        /// An editor can't set a cap higher than their own; an unlimited (negative) wish becomes
        /// the editor's own cap.
        /// </summary>
        public static int CapBy(int wanted, int? own)
        {
            // The result is always one of the two int inputs, so the cast back can't overflow.
            return (int)CapBy(wanted, own == null ? (long?)null : own.Value);
        }

        public static long CapBy(long wanted, long? own)
        {
            // Own 50 turns a wish of -1 into 50 and a wish of 80 into 50. Own -1 or null passes
            // the wish unchanged.
            if (own == null || own.Value < 0) return wanted; // a -1 own cap (the leader) is no cap at all
            return wanted < 0 ? own.Value : Math.Min(wanted, own.Value);
        }

        /// <summary>
        /// Merge a rights edit into the stored ranks: each rank is touched only by an editor ranked
        /// above it, and no sent value can exceed the editor's own right to the same cap (CapBy).
        /// </summary>
        public static int MergeRights(GuildVault v, int editor, int officerRank, List<RankRights> wanted)
        {
            if (wanted == null) return 0;
            int changed = 0;
            // Ranks past the end of either list are left alone, and no rows are added.
            for (int r = 0; r < v.Rights.Count && r < wanted.Count; r++)
            {
                RankRights w = wanted[r];
                if (w == null || !CanEditRights(editor, r, officerRank)) continue;
                // The edit goes to a copy so Same can compare it with the stored row. Only rows
                // that really change are replaced and counted.
                RankRights cur = v.Rights[r], after = cur.Copy();
                // The leader (editor 0) gets no own row here, so CapBy lets its values through
                // unclamped.
                RankRights own = editor > 0 && editor < v.Rights.Count ? v.Rights[editor] : null;
                // The wish is first clamped to [-1, MaxCopperPerDay] and only then capped by the
                // editor's own right.
                after.CopperPerDay = CapBy(Math.Max(-1, Math.Min(MaxCopperPerDay, w.CopperPerDay)), own?.CopperPerDay);
                after.RepairPerDay = CapBy(Math.Max(-1, Math.Min(MaxCopperPerDay, w.RepairPerDay)), own?.RepairPerDay);
                for (int i = 0; i < after.Tabs.Count && w.Tabs != null && i < w.Tabs.Count; i++)
                {
                    TabRights t = w.Tabs[i];
                    if (t == null) continue;
                    // A tab missing from the editor's own row caps as no view and no deposit.
                    TabRights ou = own == null ? null : i < own.Tabs.Count ? own.Tabs[i] : new TabRights { View = false, Deposit = false };
                    bool view = t.View && (ou == null || ou.View);
                    after.Tabs[i].View = view;
                    // Deposit needs view; a tab the rank can't see also gets 0 stacks below.
                    after.Tabs[i].Deposit = t.Deposit && view && (ou == null || ou.Deposit);
                    after.Tabs[i].StacksPerDay = view ? CapBy(Math.Max(-1, Math.Min(MaxStacksPerDay, t.StacksPerDay)), ou == null ? (int?)null : ou.StacksPerDay) : 0;
                }
                if (!Same(cur, after)) { v.Rights[r] = after; changed++; }
            }

            return changed;
        }

        private static bool Same(RankRights a, RankRights b)
        {
            // Counts are compared first because Zip stops at the shorter list.
            return a.CopperPerDay == b.CopperPerDay && a.RepairPerDay == b.RepairPerDay && a.Tabs.Count == b.Tabs.Count
                && a.Tabs.Zip(b.Tabs, (x, y) => x.View == y.View && x.Deposit == y.Deposit && x.StacksPerDay == y.StacksPerDay).All(s => s);
        }

        /// <summary>What a page says was banked: one "name x stack total" part per item type.</summary>
        public static string Describe(IEnumerable<BankItem> items)
        {
            // Grouping is by prefab alone, so Wood 50 and Wood 30 in different slots show as "Wood
            // x80".
            return string.Join(", ", items.GroupBy(i => i.Prefab)
                .Select(g => string.Format("{0} x{1}", g.Key, g.Sum(i => i.Stack))).ToArray());
        }
    }

    /// <summary>
    /// What a guild member's game needs to show and do the vault: its own tabs and rights,
    /// how far today's use has gone, and the tab it's looking at.
    /// </summary>
    public class GuildVaultView
    {
        public string Guild;
        public int Tab, Rows, Width, MyRank, Seq;
        public bool CanView, CanDeposit, CanTake, CanManage;
        public long Gold;
        public int StacksLeft = -1;
        public long CopperLeft = -1, RepairLeft = -1, ProbationLeft;
        public long NextTabPrice;
        public List<TabInfo> Tabs = new List<TabInfo>();
        public string[] Ranks = new string[0];
        public List<RankRights> Rights;
        public List<BankItem> Items = new List<BankItem>();

        public class TabInfo
        {
            public int Index, Rows;
            public string Name, Hint = "";
            public bool View, Open;
            public long Price;
        }
    }

    /// <summary>A filtered, paged slice of the log with the matching totals; the money log adds sums.</summary>
    public class GuildVaultLogView
    {
        public List<VaultLogLine> Lines = new List<VaultLogLine>();
        public int Total, Page, PageSize;
        public string Member;
        public int Tab = -1;
        public bool Money;
        public long SumIn, SumOut, SumRepair;
        public string[] Members = new string[0];
        public string[] TabNames = new string[0];
        /// <summary>The stored tab index for each of the tab names.</summary>
        public int[] TabIndexes = new int[0];
    }

    /// <summary>Which log page to show, and how it is filtered.</summary>
    public class GuildVaultLogRequest
    {
        public bool Money;
        public string Member;
        public int Page;
        public int Tab = -1;
    }

    /// <summary>A repair request in, and what became of it out.</summary>
    public class GuildRepairRequest
    {
        public int Id;
        public List<BankItem> Items = new List<BankItem>();
    }

    public class GuildRepairResult
    {
        public int Id, Count;
        public bool Ok;
        public string Message;
        public long Cost;
    }

    /// <summary>What a member may spend on repairs from the vault.</summary>
    public class GuildRepairInfo
    {
        public bool Allowed;
        /// <summary>How far the per-day repair allowance reaches today; -1 when it's unlimited.</summary>
        public long Left = -1;
        public long Treasury;
        public string Why = "";
    }
}
