/*
 * Turns market listings, buy orders and mail into single-line text records and back. Each
 * Serialize joins fields with '|', and each Parse splits on '|', returning null when there are too
 * few fields or a number fails to parse.
 */
using System;
using System.Collections.Generic;

namespace ValheimMMO.Market
{
    sealed class Listing
    {
        public int Id; public long Seller; public string SellerName;
        public string ItemB64; public string ItemName; public string Prefab;
        public int Stack; public int Quality; public int Price; public int Day;
        public string Serialize() =>
            string.Join("|", Id, (long)Seller, Esc(SellerName), ItemB64, Esc(ItemName), Prefab,
                        Stack, Quality, Price, Day);
        public static Listing Parse(string s)
        {
            var a = s.Split('|');
            // Extra fields past the tenth are ignored; fewer than ten gives null rather than an
            // exception.
            if (a.Length < 10) return null;
            try { return new Listing { Id = int.Parse(a[0]), Seller = long.Parse(a[1]), SellerName = a[2],
                ItemB64 = a[3], ItemName = a[4], Prefab = a[5], Stack = int.Parse(a[6]),
                Quality = int.Parse(a[7]), Price = int.Parse(a[8]), Day = int.Parse(a[9]) }; }
            catch { return null; }
        }
        /// <summary>
        /// Null becomes an empty string. A '|' in a name would otherwise split it into two fields
        /// and shift every later index, so it is replaced; for example "A|B#1" becomes "A/B1".
        /// </summary>
        internal static string Esc(string s) => (s ?? "").Replace("|", "/").Replace(";", ",").Replace("#", "");
    }
    sealed class Order
    {
        public int Id; public long Buyer; public string BuyerName; public string Prefab;
        public string ItemName; public int Stack; public int Price; public int Day;
        public string Serialize() =>
            string.Join("|", Id, (long)Buyer, Listing.Esc(BuyerName), Prefab,
                        Listing.Esc(ItemName), Stack, Price, Day);
        public static Order Parse(string s)
        {
            var a = s.Split('|');
            if (a.Length < 8) return null;
            try { return new Order { Id = int.Parse(a[0]), Buyer = long.Parse(a[1]), BuyerName = a[2],
                Prefab = a[3], ItemName = a[4], Stack = int.Parse(a[5]), Price = int.Parse(a[6]), Day = int.Parse(a[7]) }; }
            catch { return null; }
        }
    }
    sealed class Mail
    {
        public long Uid; public int Gold; public List<string> Items = new List<string>();
        /// <summary>
        /// An empty Items list serializes as "uid|gold|"; Parse then sees an empty third field and
        /// adds no items.
        /// </summary>
        public string Serialize() => Uid + "|" + Gold + "|" + string.Join("#", Items);
        public static Mail Parse(string s)
        {
            // format: uid|gold|item1#item2#...
            var a = s.Split('|');
            if (a.Length < 2) return null;
            try { var m = new Mail { Uid = long.Parse(a[0]), Gold = int.Parse(a[1]) };
                // A missing or empty third field leaves Items as the empty list set at
                // construction, never null.
                if (a.Length > 2 && a[2].Length > 0) m.Items.AddRange(a[2].Split('#'));
                return m; }
            catch { return null; }
        }
    }
}
