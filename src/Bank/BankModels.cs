using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ValheimMMO.Bank
{
    /// <summary>
    /// One item in storage, with everything needed to rebuild it.
    /// </summary>
    public class BankItem
    {
        public string Prefab = "";
        public int Stack = 1;
        public int Quality = 1;
        public float Durability;
        public int Variant;
        public long CrafterId;
        public string CrafterName = "";
        public int WorldLevel;
        public int X;
        public int Y;
        public Dictionary<string, string> Data = new Dictionary<string, string>();

        /// <summary>Custom data key naming the player an item is bound to.</summary>
        public const string KeyBoundTo = "ValheimMMO.BoundTo";

        /// <summary>
        /// The same record with a different quantity. Every field comes along, and the data is copied
        /// so the two records do not share it.
        /// </summary>
        public BankItem Copy(int stack)
        {
            // MemberwiseClone copies every field, but the copy would still share the Data
            // dictionary with this record.
            var o = (BankItem)MemberwiseClone();
            o.Stack = stack;
            // The copy gets its own dictionary, so changing its data leaves the original
            // untouched.
            o.Data = new Dictionary<string, string>(Data);
            return o;
        }

        /// <summary>Same thing, different count. Prefab, quality, level, variant, crafter, durability and every data entry must agree.</summary>
        public bool SameKind(BankItem o)
        {
            // Stack, grid position and CrafterId are not compared. Durability counts as equal
            // within 0.01, and matching counts plus every key matching means both hold exactly the
            // same entries.
            return o != null && Prefab == o.Prefab && Quality == o.Quality && WorldLevel == o.WorldLevel
                && Variant == o.Variant && CrafterName == o.CrafterName
                && Math.Abs(Durability - o.Durability) < 0.01f
                && Data.Count == o.Data.Count && Data.All(kv => o.Data.TryGetValue(kv.Key, out var v) && v == kv.Value);
        }

        /// <summary>A string every member of one kind agrees on, so a compare is over this and stack alone.</summary>
        public string KindKey()
        {
            // Data is sorted by key with ordinal compare, so dictionary order never changes the
            // key, and durability is rounded to two places.
            return $"{Prefab}|{Quality}|{WorldLevel}|{Variant}|{CrafterName}|{Math.Round(Durability, 2)}|"
                 + string.Join(";", Data.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value).ToArray());
        }

        /// <summary>
        /// Kept out of the JSON because the value already travels inside Data.
        /// </summary>
        [JsonIgnore]
        public string BoundTo
        {
            // A missing or empty entry both read as unbound and give null.
            get { return Data.TryGetValue(KeyBoundTo, out var v) && !string.IsNullOrEmpty(v) ? v : null; }
        }

        /// <summary>
        /// Prefab is left empty when the item has no drop prefab, and the custom data is copied
        /// rather than shared.
        /// </summary>
        public static BankItem From(ItemDrop.ItemData item)
        {
            return new BankItem
            {
                Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "",
                Stack = item.m_stack,
                Quality = item.m_quality,
                Durability = item.m_durability,
                Variant = item.m_variant,
                CrafterId = item.m_crafterID,
                CrafterName = item.m_crafterName ?? "",
                WorldLevel = item.m_worldLevel,
                X = item.m_gridPos.x,
                Y = item.m_gridPos.y,
                Data = new Dictionary<string, string>(item.m_customData)
            };
        }

        public ItemDrop.ItemData ToItem()
        {
            var it = Loot.ItemCodec.NewItem(Prefab, Stack, Quality);
            // When NewItem gives no item, the record cannot be rebuilt and null is returned.
            if (it == null) return null;
            it.m_durability = Durability;
            it.m_variant = Variant;
            it.m_crafterID = CrafterId;
            it.m_crafterName = CrafterName ?? "";
            it.m_worldLevel = WorldLevel;
            it.m_gridPos = new Vector2i(X, Y);
            // Each stored entry overwrites any value under the same key that NewItem already set.
            foreach (var kv in Data) it.m_customData[kv.Key] = kv.Value;
            return it;
        }
    }

    /// <summary>A player's storage. Rows of BankItem, keyed on X and Y.</summary>
    public class BankAccount
    {
        public string Owner = "";
        public string Name;
        public int Rows = 3;            // rows unlocked, not rows that hold anything
        public int Layout;
        public long Copper;
        public int Sockets;
        public int Seq;
        public long Updated;
        public List<BankItem> Items = new List<BankItem>();

        /// <summary>
        /// If two records claim one cell, the first in the list wins. Null means the cell is empty.
        /// </summary>
        public BankItem At(int x, int y)
        {
            return Items.FirstOrDefault(i => i.X == x && i.Y == y);
        }
    }

    /// <summary>What the client sees when it opens.</summary>
    public class BankView
    {
        public int Rows;
        public int MaxRows;
        public int Width;
        public List<BankItem> Items = new List<BankItem>();
        public int Seq;
        public long NextRowPrice;   // what the next row costs

        public int Layout;
        public int Sockets;
        public int MaxSockets;
        public long Copper;
        public long NextSocketPrice;
        public long[] SocketPrices = new long[0];
    }

    /// <summary>
    /// Everything the client changed about its slice of the grid since the last load, in one message.
    /// </summary>
    public class BankBatch
    {
        public int Id;                          // lets the reply be matched to what it answered
        public List<BankItem> Withdraw = new List<BankItem>();
        public List<BankItem> Store = new List<BankItem>();

        [JsonIgnore]
        public bool Empty
        {
            // Derived from the lists, so it is not serialized.
            get { return Withdraw.Count == 0 && Store.Count == 0; }
        }
    }

    /// <summary>The client asking the server to open another row.</summary>
    public class BankRowRequest
    {
        public int Id;
        public int Rows;
        public long Price;
    }

    public class BankCopperRequest
    {
        public int Id;
        public long Amount;
    }

    public class BankSocketRequest
    {
        public int Id;
        public int Socket;
        public long Price;
    }

    /// <summary>What came back.</summary>
    public class BankResult
    {
        public string Op;
        public int Id;
        public bool Ok;
        public string Message;
        public long Price;
        public bool Refunded;
    }
}
