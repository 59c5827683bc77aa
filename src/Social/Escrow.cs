using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ValheimMMO.Social
{
    // Gold and packed items a client put up for one operation. Whatever isn't kept
    // goes back to the owner when the operation settles.
    internal class Escrow
    {
        public string Owner;
        public long Gold;
        public bool Kept, Verified;
        public long ClientId;
        public List<string> Items = new List<string>();

        /// <summary>
        /// Gold at or below zero counts as none.
        /// </summary>
        public bool Empty => Gold <= 0 && Items.Count == 0;

        public static Escrow From(string owner, JObject args)
        {
            // A missing EscrowGold or EscrowId reads as 0, and negative gold is clamped to 0.
            Escrow escrow = new Escrow
            {
                Owner = owner,
                Gold = Math.Max(0, ((long?)args["EscrowGold"]).GetValueOrDefault()),
                ClientId = ((long?)args["EscrowId"]).GetValueOrDefault()
            };
            // A non-array value is ignored. Null and empty entries are dropped.
            if (args["EscrowItems"] is JArray items)
                escrow.Items.AddRange(items.Select(i => (string)i).Where(s => !string.IsNullOrEmpty(s)));
            return escrow;
        }

        // Refunds what wasn't kept: home first, by mail otherwise. Unverified escrow
        // is only logged.
        public void Settle()
        {
            // Kept means the handler used the escrow, so nothing goes back.
            if (Kept || Empty) return;
            if (!Verified)
            {
                Plugin.Log.LogWarning(string.Format("Escrow: {0}'s unverified {1}c and {2} item(s) are not refunded by the server",
                    Owner, Gold, Items.Count));
                return;
            }
            // Home first; mail is used only when the home refund fails, never both.
            if (ValheimMMO.Server.Visit.VisitMail.RefundHome(Owner, Gold, Items)) return;
            MailServer.Give(Owner, Gold, Items, "Refunded", null, "mail");
        }
    }
}
