using System;
using Newtonsoft.Json.Linq;
using ValheimMMO.Server.Hub;

namespace ValheimMMO.Server.Transfer
{
    /// <summary>
    /// The operator console's commands about the moves themselves: what is in flight, the hub's
    /// state, the hand-over log, a move to retry now, and a move to stop.
    /// </summary>
    public static class TransferAdmin
    {
        /// <summary>
        /// Move ids are "t-" plus exactly 24 lowercase hex digits; anything else is refused before
        /// the server is asked.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Id =
            new System.Text.RegularExpressions.Regex("^t-[0-9a-f]{24}$");
        /// <summary>
        /// From 1 to 64 letters, digits, spaces or _ . @ : -. The name goes verbatim into the
        /// cancel's log line.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Actor =
            new System.Text.RegularExpressions.Regex(@"^[A-Za-z0-9_.@: -]{1,64}$");

        /// <summary>Runs a command and answers through ok or fail; an unknown command fails.</summary>
        public static void Run(string cmd, JObject a, Action<object> ok, Action<string> fail)
        {
            switch (cmd)
            {
                case "transfers":
                    // The limit defaults to 50 and is clamped to 1..500, so 0 gives 1 and 900
                    // gives 500.
                    ok(TransferServer.State(Math.Max(1, Math.Min(500, (int?)a["limit"] ?? 50))));
                    return;

                // The hub's connection state.
                case "hub_status":
                    ok(Hub.HubClient.Status());
                    return;

                // The hand-over's log, newest lines first.
                case "transfer_log":
                    // The limit defaults to 200 and is clamped to 1..2000.
                    ok(new { lines = TransferHandover.LogTail(Math.Max(1, Math.Min(2000, (int?)a["limit"] ?? 200))) });
                    return;

                case "transfer_retry":
                {
                    string id = (string)a["id"] ?? "";
                    if (!Id.IsMatch(id)) { fail("id: a move id (t-...)"); return; }
                    // Null means the retry went ahead; any other value is the reason it did not.
                    string why = TransferServer.RetryNow(id);
                    if (why != null) { fail(why); return; }
                    ok(new { id, retried = true });
                    return;
                }

                // A cancel names the move and who cancels it.
                case "transfer_cancel":
                {
                    string id = (string)a["id"] ?? "";
                    string by = (string)a["by"] ?? "";
                    if (!Id.IsMatch(id)) { fail("id: a move id (t-...)"); return; }
                    if (!Actor.IsMatch(by)) { fail("by: who cancels it"); return; }
                    TransferServer.OutEntry e = TransferServer.FindOut(id);
                    if (e == null) { fail("No such move."); return; }
                    // Cancel answers through the callback, so ok or fail runs there. The log line
                    // is written only when the cancel succeeded.
                    TransferServer.Cancel(e, "admin " + by, why =>
                    {
                        if (why != null) { fail(why); return; }
                        // Recorded in the hand-over log, so the cancel can be read back later.
                        TransferHandover.Log(id, "cancelled by admin " + by + ": " + e.Name + " stays here");
                        ok(new { id, cancelled = true, state = e.State });
                    });
                    return;
                }
            }
            // Reached only when no case above returned.
            fail("unknown command '" + cmd + "'");
        }
    }
}
