using System.Collections.Generic;

namespace ValheimMMO.Social
{
    /// Both messages tolerate a missing or null property - everything nullable or defaulted.
    public class TradeSideView
    {
        /// The item shown in the service slot, if any.
        public StoredItem Service;
        /// <summary>
        /// Copper offered by this side.
        /// </summary>
        public long Gold;
        public bool Accepted;
        public List<StoredItem> Items = new List<StoredItem>();
    }

    public class TradeView
    {
        public long Id;
        public string Phase;
        public string Partner;
        public string Reason;
        public bool Done;
        /// <summary>
        /// Sent back with accept and commit requests.
        /// </summary>
        public int Rev;

        /// The last of our own offer sequence numbers the server has applied.
        public int MySeq;

        /// Seconds since an offer change until Accept may be pressed: the server
        /// refuses while the offer still differs from what the other side saw.
        public float Lock;

        public long SessionId;

        public int StateVersion;

        /// The service staged on the shown item, if any.
        public PendingService Pending;

        /// <summary>
        /// Created empty, so a message without a side still reads as no items and no copper.
        /// </summary>
        public TradeSideView Mine = new TradeSideView();
        public TradeSideView Theirs = new TradeSideView();
    }

    /// One line of the trade log.
    public class TradeLogEntry
    {
        public long T;
        public long Id;
        public string A;
        public string B;
        public string Result;
        public long GoldA;
        public long GoldB;
        public string[] ItemsA;
        public string[] ItemsB;
    }
}
