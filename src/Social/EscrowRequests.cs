using System;
using Newtonsoft.Json.Linq;
using ValheimMMO.Server;

namespace ValheimMMO.Social
{
    // What every process that holds escrow items (auction house, trade) puts around one of its operations:
    // read what came in, let the host and GMs pass through, hold a player's claim
    // while the operation runs and close it with the outcome.
    internal static class EscrowRequests
    {
        public delegate string Handler(string me, string op, JObject args, Escrow escrow);

        public static void Run(long sender, string me, string what, string op, JObject args,
            Handler handle, Action<string, string> tell)
        {
            Escrow escrow = Escrow.From(me, args);
            bool host = EscrowLedger.IsHost(sender);

            // Empty escrow, the host and GMs skip the ledger hold. Only the host's escrow is
            // Verified, so Settle never refunds a GM's items.
            if (escrow.Empty || host || CharacterServer.IsGmName(me))
            {
                escrow.Verified = host;
                string why = Invoke(handle, me, op, args, escrow, what);
                escrow.Settle();
                // The third argument is true only for a GM whose escrow isn't empty.
                EscrowLedger.End(sender, escrow.ClientId, !host && !escrow.Empty, why);
                if (!string.IsNullOrEmpty(why)) tell(me, why);
                return;
            }

            // If the gold and items can't be turned into a claim, nothing is held and the
            // operation never runs.
            string error = EscrowClaim.FromPacked(escrow.Gold, escrow.Items, out EscrowClaim claim)
                ? null : "That item can't be traded.";
            error = error ?? EscrowLedger.Hold(sender, what + " " + op, claim,
                () =>
                {
                    // Verified is set only once the ledger holds the claim, so Settle refunds only
                    // what was held.
                    escrow.Verified = true;
                    string why = Invoke(handle, me, op, args, escrow, what);
                    escrow.Settle();
                    EscrowLedger.End(sender, escrow.ClientId, false, null);
                    if (!string.IsNullOrEmpty(why)) tell(me, why);
                },
                why =>
                {
                    // A null reason means there is nothing to close or report.
                    if (why == null) return;
                    EscrowLedger.End(sender, escrow.ClientId, true, why);
                    tell(me, why);
                });
            // Null means Hold accepted the claim and the callbacks finish the work. A string is a
            // refusal, closed here.
            if (error == null) return;
            EscrowLedger.End(sender, escrow.ClientId, true, error);
            tell(me, error);
        }

        // One bad operation logs locally instead of silently wedging the caller.
        static string Invoke(Handler handle, string me, string op, JObject args, Escrow escrow, string what)
        {
            // An exception becomes the player's message. For example, what "Trade" gives "Trade
            // error: <message>".
            try { return handle(me, op, args, escrow); }
            catch (Exception error)
            {
                Plugin.Log.LogError(error);
                return what + " error: " + error.Message;
            }
        }
    }
}
