using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValheimMMO.Bank
{
    // ---- the grid ----------------------------------------------------------
    // Every position in the grid is one of these and a stack lives at exactly
    // one of them:
    //
    //   y 0-1   the base slots, always open.
    //   y 2     the socket row; sockets 0-5 are open once bought, the rest shut.
    //   y >= 3  a bag slot: three rows per socket, open only while that socket
    //           is bought, and only as deep as the bag in it is.
    //
    // Shared server/client on purpose, so both make the same open or shut decision.
    public static class BankBags
    {
        public const int Width = 8;
        public const int BaseRows = 2;
        public const int BaseSlots = BaseRows * Width;
        public const int SocketRow = 2;
        public const int MaxSockets = 6;
        public const int RegionRows = 3;
        public const int RegionStart = 3;
        public const int VirtualRows = RegionStart + MaxSockets * RegionRows;
        public const int StartRows = 3;
        public const int MaxRows = BaseRows + MaxSockets;
        public const string FreeBag = "MMO_Bag08";

        // Money limits, in copper. The refusal messages state them in gold.
        public const long MaxMove = 1_000_000_000;
        /// <summary>
        /// At 10,000c to the gold, MaxMove is 100,000g and this is 10,000,000g.
        /// </summary>
        public const long MaxBalance = 100_000_000_000;

        // The first row of socket n's bag.
        public static int RegionY(int socket) { return RegionStart + socket * RegionRows; }

        // A socket holds a bag or not; the bag's size is in its prefab name,
        // MMO_Bag06 to MMO_Bag20, even sizes only.
        public static int SlotsOfBag(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return 0;
            var m = Regex.Match(prefab, @"^MMO_Bag(\d\d)$");
            if (!m.Success) return 0;
            int s = int.Parse(m.Groups[1].Value);
            // Only even sizes from 6 to 20 count. Anything else is not a bag and gives 0 slots.
            return s >= 6 && s <= 20 && s % 2 == 0 ? s : 0;
        }

        // Per-socket slot counts from the saved items; 0 means an empty socket.
        public static int[] BagSlots(IEnumerable<BankItem> items)
        {
            var bags = new int[MaxSockets];
            foreach (var it in items)
                if (it.Y == SocketRow && it.X >= 0 && it.X < MaxSockets) bags[it.X] = SlotsOfBag(it.Prefab);
            return bags;
        }

        /// <summary>
        /// Rounds up, so 6 slots is 1 row, 20 is 3 and 0 is 0, and the largest bag fits in
        /// RegionRows.
        /// </summary>
        public static int RowsOf(int slots) { return (slots + Width - 1) / Width; }

        public static BankCell CellAt(int sockets, int[] bagSlots, int x, int y)
        {
            if (x < 0 || x >= Width || y < 0) return BankCell.Closed;
            if (y < BaseRows) return BankCell.Base;
            if (y == SocketRow)
                return x < MaxSockets ? (x < sockets ? BankCell.SocketOpen : BankCell.SocketLocked) : BankCell.Closed;
            int socket = (y - RegionStart) / RegionRows;
            // Rows past the last region give a socket index of MaxSockets or more and are shut.
            // bagSlots needs MaxSockets entries.
            if (socket >= MaxSockets || socket >= sockets) return BankCell.Closed;
            int s = (y - RegionY(socket)) * Width + x;
            // Slots run left to right, then down, within the bag's three rows. A 10-slot bag opens
            // x 0-7 of its first row and x 0-1 of its second.
            return s < bagSlots[socket] ? BankCell.Bag : BankCell.Closed;
        }

        public static bool IsOpen(BankCell c)
        {
            return c == BankCell.Base || c == BankCell.Bag || c == BankCell.SocketOpen;
        }

        // The displayed row of a grid row: the socket row first, then the base
        // rows, then each bag only as many rows as it has.
        public static int DisplayRow(int[] bagSlots, int y)
        {
            if (y == SocketRow) return 0;
            if (y < BaseRows) return y + 1;
            int socket = (y - RegionStart) / RegionRows;
            int row = 3;
            // Earlier bags take only their real rows. With bags {20, 10}, socket 1 starts at
            // display row 3 + 3 = 6.
            for (int k = 0; k < socket && k < MaxSockets; k++) row += RowsOf(bagSlots[k]);
            return row + (y - RegionY(socket));
        }

        public static int VisibleRows(int[] bagSlots)
        {
            return StartRows + bagSlots.Sum(RowsOf);
        }

        // The compact layout's grid: col,row, or false if the game would not
        // draw this position.
        public static bool DisplayCell(int sockets, int[] bagSlots, int x, int y, int cols, out int col, out int row)
        {
            col = row = 0;
            if (y == SocketRow) { if (x < 0 || x >= MaxSockets) return false; col = x; return true; }
            int s;
            if (y >= 0 && y < 2 && x >= 0 && x < Width) s = y * Width + x;
            else
            {
                int v = (y - RegionStart) / RegionRows;
                if (y < RegionStart || v >= MaxSockets || v >= sockets || x < 0 || x >= Width) return false;
                int i = (y - RegionY(v)) * Width + x;
                if (i >= bagSlots[v]) return false;
                s = BaseSlots + i;
                for (int k = 0; k < v; k++) s += bagSlots[k];
            }
            // Bag slots are packed right after the base slots by slot count, not by row, then
            // wrapped at cols, with row 0 kept for the sockets. With cols 10 and bags {6, 10},
            // slot 0 of socket 1 is s = 16 + 6 = 22, so col 2, row 3. cols must be above zero.
            col = s % cols; row = 1 + s / cols; return true;
        }

        // The owner chooses the width; more columns, fewer rows.
        public static int VisibleRowsWide(int[] bagSlots, int cols) { return 1 + (TotalSlots(bagSlots) + cols - 1) / cols; }

        public static int TotalSlots(int[] bagSlots) { return BaseSlots + bagSlots.Sum(); }

        // Where to put a loose stack on deposit: a free cell in the base, then in
        // each open bag. False only when every open cell is full.
        public static bool FindFree(List<BankItem> items, int sockets, int[] bagSlots, out int fx, out int fy)
        {
            // r = -1 stands for the base. Sockets not yet bought get zero slots and are skipped,
            // and the first free cell in this order is returned.
            for (int r = -1; r < MaxSockets; r++)
                for (int s = 0, slots = r < 0 ? BaseSlots : r < sockets ? bagSlots[r] : 0; s < slots; s++)
                {
                    int x = s % Width;
                    int y = (r < 0 ? 0 : RegionY(r)) + s / Width;
                    if (!items.Any(it => it.X == x && it.Y == y)) { fx = x; fy = y; return true; }
                }
            fx = fy = -1;
            return false;
        }

        // The bank's limits as a server refusal string, or null when the move is
        // allowed. Boundaries are inclusive.
        public static string CheckDeposit(long balance, long amount)
        {
            if (amount <= 0 || amount > MaxMove) return "Put in between 1c and 100,000g at a time.";
            // Written as a subtraction so balance + amount is never formed and cannot overflow.
            // Amount is already at most MaxMove here.
            if (balance < 0 || balance > MaxBalance - amount) return "The bank can't keep that much money.";
            return null;
        }

        public static string CheckWithdraw(long balance, long amount)
        {
            if (amount <= 0 || amount > MaxMove) return "Take out between 1c and 100,000g at a time.";
            if (amount > balance) return "The bank doesn't have that much money.";
            return null;
        }

        // Six socket prices in copper, cheapest first: 2s, 10s, 50s, 2g, 6g, 15g.
        public static readonly long[] DefaultPrices = { 200, 1000, 5000, 20000, 60000, 150000 };

        // Reads the configured prices into the same six-slot shape. A problem is
        // reported as a string the caller logs, and the defaults are returned.
        public static long[] ParsePrices(string text, out string problem)
        {
            problem = null;
            // Commas and semicolons both separate prices. Empty entries are dropped, so "2g,,10s"
            // counts as two prices.
            var parts = (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            // A clone, so changing the returned array cannot change DefaultPrices.
            if (parts.Length != MaxSockets) { problem = $"needs {MaxSockets} prices, has {parts.Length}"; return (long[])DefaultPrices.Clone(); }
            var prices = new long[MaxSockets];
            for (int i = 0; i < MaxSockets; i++)
            {
                prices[i] = ParseCopper(parts[i]);
                // A price of zero is refused as well as unreadable text.
                if (prices[i] <= 0) { problem = $"price {i + 1} ('{parts[i].Trim()}') can't be read"; return (long[])DefaultPrices.Clone(); }
            }
            return prices;
        }

        // "2g", "1.5g", "40", "2g 20s" - copper; a bare number is gold. Garbage
        // is -1 so the caller can refuse it.
        public static long ParseCopper(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return -1;
            var t = text.Trim().ToLowerInvariant();
            var ms = Regex.Matches(t, @"(\d+(?:\.\d+)?)\s*([gsc]?)");
            if (ms.Count == 0) return -1;
            double total = 0;
            foreach (Match m in ms)
            {
                double v = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                string cur = m.Groups[2].Value;
                // A bare number counts as gold, at 10,000c to the gold and 100c to the silver. "2g
                // 20s" is 20,000 + 2,000 = 22,000.
                total += v * (cur == "c" ? 1 : cur == "s" ? 100 : 10000);
            }
            // "40 gold" is not 40g.
            if (Regex.Replace(t, @"[\d.\sgsc]", "").Length > 0 || total > 1e12) return -1;
            // Math.Round rounds half to even, so "2.5c" becomes 2 and "0.4c" becomes 0, which
            // ParsePrices then refuses.
            return (long)Math.Round(total);
        }

        // The price of the next socket, or 0 when there is none left to buy.
        public static long NextPrice(long[] prices, int sockets)
        {
            // sockets is the count already bought, so it indexes the next price. With 2 bought,
            // the default is 5000 (50s).
            return sockets >= 0 && sockets < MaxSockets && sockets < prices.Length ? prices[sockets] : 0;
        }

        // A stored stack of the same kind as a withdrawn one takes over the
        // withdrawn stack's data, so a stack that only moves keeps the item it was.
        public static void PinOffsets(BankBatch batch, Func<BankItem, string> key)
        {
            if (batch?.Withdraw == null || batch.Store == null || batch.Withdraw.Count == 0) return;
            var left = new Dictionary<BankItem, int>();
            foreach (var w in batch.Withdraw) left[w] = Math.Max(0, w.Stack);
            foreach (var s in batch.Store)
            {
                if (s == null) continue;
                string k = key(s);
                // Each withdrawn stack covers stores of its kind only up to its own count, tracked
                // in left, so two withdrawn stacks of one kind each pass their data to their own
                // share of the stores.
                var w = batch.Withdraw.FirstOrDefault(x => x != null && left[x] > 0 && key(x) == k);
                if (w != null)
                {
                    left[w] = Math.Max(0, left[w] - Math.Max(0, s.Stack));
                    s.Prefab = w.Prefab; s.Quality = w.Quality; s.Durability = w.Durability; s.Variant = w.Variant;
                    s.CrafterId = w.CrafterId; s.CrafterName = w.CrafterName; s.WorldLevel = w.WorldLevel;
                    // This is a new dictionary, so the store and the withdrawn stack never share
                    // one Data.
                    s.Data = new Dictionary<string, string>(w.Data ?? new Dictionary<string, string>());
                }
            }
        }

        /// <summary>Countable loot per rarity for a send, netted from the message alone: withdrawn stacks minus stores of the same kind.</summary>
        public static Dictionary<int, int> NetWithdrawnByRarity(BankBatch batch, Func<BankItem, string> key, Func<BankItem, int> rarity)
        {
            var net = new Dictionary<string, long>();
            var withKey = new Dictionary<string, int>();
            foreach (var w in batch?.Withdraw ?? new List<BankItem>())
            {
                if (w == null) continue;
                string k = key(w);
                net[k] = (net.TryGetValue(k, out long n) ? n : 0) + Math.Max(0, w.Stack);
                // A kind's rarity is the one of its last withdrawn stack.
                withKey[k] = rarity(w);
            }
            foreach (var s in batch?.Store ?? new List<BankItem>())
            {
                if (s == null) continue;
                string k = key(s);
                // Stores of a kind not withdrawn in this batch are ignored. A kind stored back in
                // full or more nets to zero or below and is left out.
                if (net.ContainsKey(k)) net[k] -= Math.Max(0, s.Stack);
            }
            var byRarity = new Dictionary<int, int>();
            // Withdrawing 5 of a kind and storing 3 back counts 2. Each rarity's total is capped
            // at int.MaxValue.
            foreach (var kv in net) if (kv.Value > 0) { int r = withKey[kv.Key]; byRarity[r] = (int)Math.Min(int.MaxValue, (byRarity.TryGetValue(r, out int t) ? t : 0) + kv.Value); }
            return byRarity;
        }

        /// <summary>Apply a bank change to the item list, in order: withdrawals leave first, then stores land. Returns a refusal string, or null when the change was applied. A bag taken out of its socket must leave its bag rows empty.</summary>
        public static string Apply(List<BankItem> items, int layout, int rows, int sockets, string owner, BankBatch batch, Func<string, int> maxStack)
        {
            if (batch.Empty) return null;
            if (batch.Withdraw.Count + batch.Store.Count > 400) return "Too many changes at once.";
            BankItem At(int x, int y) { return items.FirstOrDefault(i => i.X == x && i.Y == y); }
            var openedSockets = new List<int>();
            // All withdrawals run before any store, so a stack may move into a cell that the same
            // batch empties.
            foreach (var w in batch.Withdraw)
            {
                var it = At(w.X, w.Y);
                // A withdrawal must take at least 1 from a stack of the same kind holding at least
                // that many. What is left stays in the cell.
                if (it == null || !it.SameKind(w) || w.Stack <= 0 || it.Stack < w.Stack) return $"Slot {w.X},{w.Y} doesn't hold that.";
                // A bag leaving its socket; checked against its rows once the stores have landed.
                if (layout == (int)BankLayout.Bags && w.Y == SocketRow && w.X >= 0 && w.X < MaxSockets) openedSockets.Add(w.X);
                it.Stack -= w.Stack;
                if (it.Stack == 0) items.Remove(it);
            }
            // Stores are checked one at a time against the list as it stands, and BagSlots is read
            // again for each one. A bag stored earlier in the same batch therefore opens its rows
            // for the stores after it, so the bag must come before its contents.
            foreach (var s in batch.Store)
            {
                if (s.Stack <= 0 || string.IsNullOrEmpty(s.Prefab)) return "Bad item.";
                if (s.Stack > 10000) return "Stack too large.";
                if (s.Data == null || s.Data.Count > 64) return "Bad item data.";
                // Bounds, position by position, with CellAt as the judge for a bag bank.
                if (layout == (int)BankLayout.Flat)
                {if (s.X < 0 || s.X >= Width || s.Y < 0 || s.Y >= rows) return "That slot is outside your bank.";}
                else switch (CellAt(sockets, BagSlots(items), s.X, s.Y))
                    {
                        case BankCell.SocketLocked: return "Buy that bag slot first.";
                        case BankCell.Closed: return "That slot is outside your bank.";
                        case BankCell.SocketOpen:
                            if (SlotsOfBag(s.Prefab) == 0) return "Only bags of 6 to 20 slots go in a bag slot.";
                            if (s.Stack != 1) return "Bad item.";
                            break;
                    }
                // The owner match ignores case, and a null BoundTo means the item is not bound.
                if (s.BoundTo != null && !string.Equals(s.BoundTo, owner, StringComparison.OrdinalIgnoreCase)) return "That item is soulbound to someone else.";
                int max = maxStack(s.Prefab);
                // A maxStack of 0 marks an unknown prefab.
                if (max == 0) return $"Unknown item '{s.Prefab}'.";
                var landed = At(s.X, s.Y);
                // A copy is stored, so later changes to the batch item do not reach the bank.
                if (landed == null) { if (s.Stack > max) return "Stack too large."; items.Add(s.Copy(s.Stack)); continue; }
                // The sum is taken in long so two large stacks cannot wrap past max. Socket-row
                // cells never merge in the bag layout, so a socket holds at most one bag.
                if (landed.SameKind(s) && (long)landed.Stack + s.Stack <= max && !(layout == (int)BankLayout.Bags && s.Y == SocketRow)) { landed.Stack += s.Stack; continue; }
                return $"Slot {s.X},{s.Y} is taken.";
            }
            // This runs after the stores. A bag may come out only if its rows end up empty, either
            // already or through withdrawals in this batch, and any store into those rows gets the
            // removal refused.
            foreach (int socket in openedSockets)
            {
                if (items.Any(i => i.Y >= RegionY(socket) && i.Y < RegionY(socket) + RegionRows))
                    return "Empty that bag before you take it out.";
            }

            return null;
        }

        // ---- rebuilding a world ---------------------------------------------
        // An old flat bank becomes a bag bank: rows 0-1 stay the base, every
        // further row becomes a socket with a free bag, and that row's stacks go
        // into the bag's first row. Stacks outside the rows or sharing a cell are
        // mailed. The plan is refused when any item count would change or the
        // bank would shrink.
        public sealed class MigrationPlan
        {
            public int Rows, Sockets, BaseItems, BagItems, FreeBags, OldSlots, NewSlots;
            public string Error;

            /// <summary>The owner-facing shape of a plan: its counts, with a refused plan's refusal appended.</summary>
            public string Summary()
            {
                var sb = new StringBuilder();
                sb.Append($"{Rows} rows -> {Sockets} sockets with a free bag each; {OldSlots} slots -> {NewSlots}; {BaseItems} stacks in the base slots, {BagItems} in the bags, {Overflow.Count} to mail");
                if (Error != null) sb.Append("; REFUSED: " + Error);
                return sb.ToString();
            }
            public List<BankItem> Items = new List<BankItem>();
            // The stacks that cannot be kept where they are; they are mailed and named in Notes.
            public List<BankItem> Overflow = new List<BankItem>();
            public List<string> Notes = new List<string>();
        }

        public static MigrationPlan PlanMigration(BankAccount a, BankItem freeBag)
        {
            // Returns null for a missing account or one already in the bag layout.
            if (a == null || a.Layout == (int)BankLayout.Bags) return null;
            var plan = new MigrationPlan();
            // Rows are clamped to 3..8, so a migrated bank has 1 to 6 sockets.
            plan.Rows = Math.Max(StartRows, Math.Min(MaxRows, a.Rows));
            plan.Sockets = plan.Rows - BaseRows;
            plan.OldSlots = plan.Rows * Width;
            // A refused plan comes back with Error set and no items, so Error must be checked
            // before the plan is applied.
            if (freeBag == null || freeBag.Prefab != FreeBag) { plan.Error = "no free bag to give"; return plan; }

            var taken = new HashSet<int>();
            // Sorted by cell, then by original position, so where stacks share a cell the one
            // listed first stays and the rest are mailed.
            var ordered = a.Items.Select((it, n) => new { it, n }).OrderBy(p => p.it.Y).ThenBy(p => p.it.X).ThenBy(p => p.n).Select(p => p.it);
            foreach (var it in ordered)
            {
                // Empty records are dropped, not mailed. The before count skips them too, so
                // dropping them does not trip the item check.
                if (it.Stack <= 0)
                    plan.Notes.Add($"dropped an empty record of {it.Prefab} at {it.X},{it.Y}");
                else if (it.X < 0 || it.X >= Width || it.Y < 0 || it.Y >= plan.Rows)
                {
                    plan.Overflow.Add(it.Copy(it.Stack));
                    plan.Notes.Add($"{it.Stack}x {it.Prefab} at {it.X},{it.Y} is outside the {plan.Rows} rows: mailed");
                }
                else if (!taken.Add(it.Y * Width + it.X))
                {
                    plan.Overflow.Add(it.Copy(it.Stack));
                    plan.Notes.Add($"{it.Stack}x {it.Prefab} at {it.X},{it.Y} shared its cell with another stack: mailed");
                }
                else
                {
                    var copy = it.Copy(it.Stack);
                    if (it.Y < BaseRows) plan.BaseItems++;
                    else { copy.Y = RegionY(it.Y - BaseRows); plan.BagItems++; }
                    plan.Items.Add(copy);
                }
            }
            for (int socket = 0; socket < plan.Sockets; socket++)
            {
                var bag = freeBag.Copy(1);
                bag.X = socket;
                bag.Y = SocketRow;
                plan.Items.Add(bag);
                plan.FreeBags++;
            }
            plan.Items = plan.Items.OrderBy(i => i.Y).ThenBy(i => i.X).ToList();
            // With the 8-slot free bag, NewSlots equals OldSlots. Five rows give 40 slots before
            // and 16 + 3*8 = 40 after.
            plan.NewSlots = TotalSlots(BagSlots(plan.Items));

            var before = new Dictionary<string, int>();
            foreach (var it in a.Items.Where(i => i.Stack > 0)) Add(before, it.KindKey(), it.Stack);
            var after = new Dictionary<string, int>();
            foreach (var it in plan.Items.Concat(plan.Overflow)) Add(after, it.KindKey(), it.Stack);
            // The free bags are new items, so they are taken back out before the counts are
            // compared.
            Add(after, freeBag.KindKey(), -plan.FreeBags);
            foreach (var k in before.Keys.Union(after.Keys))
            {
                before.TryGetValue(k, out int was);
                after.TryGetValue(k, out int now);
                if (was != now) { plan.Error = $"items would change ({k}: {was} before, {now} after)"; break; }
            }
            // An earlier item-count refusal is kept over this one.
            if (plan.NewSlots < plan.OldSlots) plan.Error = plan.Error ?? $"the bank would shrink ({plan.OldSlots} slots -> {plan.NewSlots})";
            return plan;
        }

        // Adds n to the count kept under key.
        static void Add(Dictionary<string, int> d, string key, int n) { int t; d[key] = (d.TryGetValue(key, out t) ? t : 0) + n; }

        // Applies a computed plan to the account.
        public static void ApplyMigration(BankAccount a, MigrationPlan plan) { a.Items = plan.Items; a.Sockets = plan.Sockets; a.Layout = (int)BankLayout.Bags; a.Seq++; }
    }
}
