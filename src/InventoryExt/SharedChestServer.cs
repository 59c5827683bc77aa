/*
 * Runs the server side of shared chests. It takes over vanilla's open, stack and take-all RPCs for
 * chests this server handles, and it answers the mod's own requests, which arrive through Request
 * and are dispatched by their first string. Each request loads the chest through Load, changes its
 * Inventory, then calls Commit. Commit writes the items back to the ZDO when no instance is loaded
 * and broadcasts the new state to every viewer in the chest's Session. Puts reserve slots in the
 * Session until EscrowLedger calls back Confirm or Dropped. Takes and pulls become Deliveries,
 * which are settled by Ack, OnGoodSave and Forget, or by the timeout in Tick, which also closes
 * stale views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Loot;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.World;

namespace ValheimMMO.InventoryExt
{
    // The server's side of shared house chests: ONE inventory per chest, opened by
    // every permitted player on the server.
    //
    //   open      send the chest's contents. If it is refused, the player is told why.
    //   take      take stacks OUT. The chest loses them, and the withdrawal is tracked
    //             as a delivery until the player acks it and a good save shows it.
    //   put       put stacks IN at a slot they named. The slot is reserved while the
    //             items are held in escrow, and the chest gains them on confirmation.
    //   move      rearrange inside this chest.
    //   ack       per line, how much did not fit into the bags. That part goes back
    //             to the chest.
    //
    // A delivery whose player leaves before a save showed the items is given back to
    // the chest it came from. Whatever the chest has no room for is sent by mail.
    [HarmonyPatch]
    public static class SharedChestServer
    {
        /// <summary>
        /// Caps the delivery lines that are not yet settled for one peer. Take checks it through
        /// LinesOf: with 190 lines outstanding, a request for 20 more gives 210, which is over 200,
        /// so it is refused whole.
        /// </summary>
        private const int MaxLinesPerPeer = 200;

        /// <summary>
        /// A slot promised to a put whose escrow is not confirmed yet. Amount is the stack that
        /// will arrive, and Key lets TryPlace admit only the same item into that slot.
        /// </summary>
        private sealed class Reservation
        {
            public long Peer;
            public int X, Y, Amount;
            public string Key;
        }

        /// <summary>
        /// Per-chest state, created on open or put. Close, Dropped and Tick remove it once it has
        /// neither viewers nor reservations.
        /// </summary>
        private sealed class Session
        {
            public ZDOID Id;                               // the chest's identity
            /// <summary>
            /// Raised by every Broadcast, even when nobody is viewing, and written into each open
            /// and state package.
            /// </summary>
            public int Seq;                                // every change to its contents
            public readonly HashSet<long> Viewers = new HashSet<long>();
            public readonly List<Reservation> Reserved = new List<Reservation>();
        }

        /// <summary>
        /// Keyed by the chest's ZDOID. It is static, so it outlives any one loaded instance, and
        /// Reset clears it.
        /// </summary>
        private static readonly Dictionary<ZDOID, Session> Sessions = new Dictionary<ZDOID, Session>();

        // Withdrawals still out: one per `take` or tracked pull. Kept until a good save
        // after the ack settles them, or until the player leaves and they are given back.
        private sealed class Delivery
        {
            /// <summary>
            /// Taken from _nextDelivery, which starts at 1. It is sent to the client in the took
            /// reply and comes back as the request id of the Ack.
            /// </summary>
            public long Id;
            public long Peer;
            public string Name;          // who it is for
            public string What;          // "take" / "pull"
            /// <summary>
            /// Set by the first accepted Ack, after which further acks are ignored. OnGoodSave
            /// settles only deliveries that have this set.
            /// </summary>
            public bool Acked;
            public readonly List<Line> Lines = new List<Line>();
            /// <summary>
            /// Time.time at creation. Tick gives back a delivery when its peer has been gone more
            /// than 30 seconds past this.
            /// </summary>
            public float At;
        }

        private sealed class Line
        {
            public ZDOID Chest;          // where it came from
            /// <summary>
            /// A packed single item. For a take it carries the taken stack; for a pull it carries
            /// stack 1. Materialize resets the stack either way.
            /// </summary>
            public byte[] Item;
            public string Key;
            /// <summary>
            /// The amount still outstanding. Ack lowers it by what the bags refused, and lines that
            /// reach zero are removed.
            /// </summary>
            public int Stack;
            /// <summary>
            /// Forget keeps a unique line only when the last good save holds at least Baseline plus
            /// Stack of this key.
            /// </summary>
            public int Baseline;         // bag stack at take time
            public bool Unique;
            /// <summary>
            /// Stays empty until the delivery is stored. It is then set to
            /// SharedChestJournal.LineId(delivery id, line index).
            /// </summary>
            public string JId = "";      // the journal's name for this line
        }

        private static readonly Dictionary<long, Delivery> Deliveries = new Dictionary<long, Delivery>();
        private static long _nextDelivery = 1;
        /// <summary>
        /// Running totals, raised only in this class and reported by State. Reset does not clear
        /// them.
        /// </summary>
        public static int Takes, Puts, Moves, Refused, Returned, Rejected, Mailed, Kept;
        public static readonly List<string> Log = new List<string>();
        /// <summary>
        /// The earliest Time.time at which Tick does work again. This throttles Tick to one pass
        /// every half second.
        /// </summary>
        private static float _nextTick;

        /// <summary>
        /// Resolved once by reflection. Load reloads a live Container from its ZDO, and Changed is
        /// invoked in Commit with two false arguments.
        /// </summary>
        private static readonly MethodInfo LoadMethod = AccessTools.Method(typeof(Container), "Load");
        private static readonly MethodInfo InventoryChanged = AccessTools.Method(typeof(Inventory), "Changed");

        /// <summary>
        /// True only on a dedicated server with the shared-chest setting on and CharacterServer
        /// active.
        /// </summary>
        public static bool Active => SharedChest.On && ZNet.instance != null && ZNet.instance.IsDedicated()
            && CharacterServer.Active;

        // Whether this server handles the chest: shared chests on, the view valid and
        // owned here, and the chest eligible.
        public static bool Handles(Container c, ZNetView view)
        {
            // IsOwner limits this to the view whose ZDO this server owns, so a chest held by a
            // client falls through to vanilla.
            return Active && view != null && view.IsValid() && view.IsOwner() && SharedChest.Eligible(c);
        }

        /// <summary>
        /// Clears sessions and deliveries only. The counters, the log and _nextDelivery keep their
        /// values.
        /// </summary>
        public static void Reset()
        {
            Sessions.Clear();
            Deliveries.Clear();
        }

        /// <summary>
        /// Keeps a rolling log of at most 80 UTC-timestamped lines by dropping the oldest entry.
        /// State shows the last 30.
        /// </summary>
        private static void Note(string line)
        {
            Log.Add(DateTime.UtcNow.ToString("HH:mm:ss") + " " + line);
            if (Log.Count > 80)
                Log.RemoveAt(0);
        }

        // ------------------------------------------------------------------------
        // Vanilla's open / stack / take-all requests for a handled chest are answered
        // here instead of by vanilla.
        [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool Container_RequestOpen(Container __instance, long uid, ZNetView ___m_nview, bool __runOriginal)
        {
            // A false __runOriginal means an earlier prefix already skipped vanilla. Returning
            // false keeps it skipped.
            if (!__runOriginal)
                return false;
            // Vanilla still runs on clients, for the server's own session id and for chests
            // Handles rejects.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || uid == ZDOMan.GetSessionID() || !Handles(__instance, ___m_nview))
                return true;
            string why = Open(uid, __instance, ___m_nview);
            // OpenRespons carries only success or failure. The reason for a refusal follows as a
            // separate msg package through Tell.
            ___m_nview.InvokeRPC(uid, "OpenRespons", (object)(why == null));
            if (why != null)
                Tell(uid, why);
            return false;
        }

        [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool Container_RequestStack(Container __instance, long uid, ZNetView ___m_nview, bool __runOriginal)
        {
            if (!__runOriginal)
                return false;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || uid == ZDOMan.GetSessionID() || !Handles(__instance, ___m_nview))
                return true;
            // For handled chests, vanilla's stack request is always answered with false, so
            // vanilla never moves items into a shared chest this way.
            ___m_nview.InvokeRPC(uid, "RPC_StackResponse", false);
            return false;
        }

        [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool Container_RequestTakeAll(Container __instance, long uid, ZNetView ___m_nview, bool __runOriginal)
        {
            if (!__runOriginal)
                return false;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || uid == ZDOMan.GetSessionID() || !Handles(__instance, ___m_nview))
                return true;
            // Take-all is likewise always answered with false. Taking goes only through the
            // tracked Take path.
            ___m_nview.InvokeRPC(uid, "TakeAllRespons", false);
            return false;
        }

        // ------------------------------------------------------------ the request

        private static string Open(long uid, Container c, ZNetView view)
        {
            // Opening needs the same rights as any request, within 10 units of the character's
            // body.
            string why = Rights(uid, c, 10f);
            if (why != null)
                return why;
            ZDOID id = view.GetZDO().m_uid;
            Session session = SessionOf(id, true);
            // The viewer cap applies only to newcomers, so a player already viewing can reopen
            // freely. The cap is at least 1 and falls back to 8 when the setting is missing.
            if (!session.Viewers.Contains(uid))
            {
                if (session.Viewers.Count >= Math.Max(1, SharedChest.MaxViewers?.Value ?? 8))
                    return "Too many people have that chest open.";
            }
            // If Load fails here, the session just created stays empty until Tick removes it.
            Chest probe = Load(id, out why);
            if (probe == null)
                return why;
            session.Viewers.Add(uid);
            // The opener gets the full contents and reservations as an open package. Other viewers
            // are not told about the new viewer.
            Send(uid, StatePackage("open", session, probe.Inv));
            Note($"{CharacterServer.CharacterOf(uid)} opened {id} ({session.Viewers.Count} viewing)");
            return null;
        }

        // ------------------------------------------------------------ the requests

        public static void Request(long sender, ZPackage pkg)
        {
            // Every request begins with its kind string, and the rest of the package is laid out
            // per kind. Unknown kinds are read and ignored.
            string kind = pkg.ReadString();
            // Everything but a put needs a peer with a current character.
            if (kind != "put" && CharacterServer.CharacterOf(sender) == null)
                return;
            // Any exception from a handler, such as a short package, is logged and answered with a
            // generic message. Changes made before the throw are not undone.
            try
            {
                switch (kind)
                {
                    case "close":
                        Close(sender, pkg.ReadZDOID());
                        break;
                    case "take":
                        Take(sender, pkg);
                        break;
                    case "put":
                        Put(sender, pkg);
                        break;
                    case "move":
                        Move(sender, pkg);
                        break;
                    case "ack":
                        Ack(sender, pkg);
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Shared chest: {kind} from {CharacterServer.CharacterOf(sender)} failed: {ex.Message}");
                Tell(sender, "The server could not do that.");
            }
        }

        /// <summary>
        /// Does nothing unless the sender was a viewer. The session is dropped only when it also
        /// holds no reservations.
        /// </summary>
        private static void Close(long sender, ZDOID id)
        {
            Session session;
            if (!Sessions.TryGetValue(id, out session) || !session.Viewers.Remove(sender))
                return;
            Note($"{CharacterServer.CharacterOf(sender)} closed {id} ({session.Viewers.Count} viewing)");
            if (session.Viewers.Count == 0 && session.Reserved.Count == 0)
                Sessions.Remove(id);
        }

        // The inventory a request works on: open, in reach (they may have walked off), zoned.
        private static Chest ForRequest(long sender, ZDOID id, bool viewer, float reach, out string why)
        {
            // The checks run in a fixed order: the viewer check (skipped when viewer is false, as
            // for quick stack), then Load for existence and ownership, then a loaded instance,
            // then Handles, then Rights. The first failure sets why.
            why = null;
            Session session;
            if (viewer && (!Sessions.TryGetValue(id, out session) || !session.Viewers.Contains(sender)))
            {
                why = "Open the chest first.";
                return null;
            }
            Chest ch = Load(id, out why);
            if (ch == null)
                return null;
            // A loaded instance is required because Handles and Rights read the live Container's
            // view, privacy, position and creator.
            if (ch.Live == null)
            {
                why = "You are too far from that chest.";
                return null;
            }
            if (!Handles(ch.Live, SharedChest.ViewOf(ch.Live)))
            {
                why = "That chest can't be shared.";
                return null;
            }
            why = Rights(sender, ch.Live, reach);
            if (why != null)
                return null;
            return ch;
        }

        // ---------------------------------------------------------------- take OUT

        private static void Take(long sender, ZPackage pkg)
        {
            // Take layout: chest id, request id, line count, then seven ints per line: x, y,
            // signature, the stack the client saw, the amount to take, and a note x and y.
            ZDOID id = pkg.ReadZDOID();
            long reqId = pkg.ReadLong();
            int n = pkg.ReadInt();
            // Counts outside 1 to 64 are dropped without any reply.
            if (n < 1 || n > 64)
                return;
            var lines = new List<int[]>();   // x, y, sig, stack, take, note x, note y
            for (int i = 0; i < n; i++)
                lines.Add(new[] { pkg.ReadInt(), pkg.ReadInt(), pkg.ReadInt(), pkg.ReadInt(), pkg.ReadInt(), pkg.ReadInt(), pkg.ReadInt() });
            Chest ch = ForRequest(sender, id, true, 10f, out var why);
            if (ch == null)
            {
                Refuse(sender, reqId, why);
                return;
            }
            // Lines still on their way to this peer, not yet settled.
            if (LinesOf(sender) + n > MaxLinesPerPeer)
            {
                // Counts every line still outstanding, acked or not. With 195 outstanding, a
                // 6-line take gives 201 and is refused.
                Refuse(sender, reqId, "Too much is still on its way to your bags. Try again in a moment.");
                return;
            }
            string name = CharacterServer.CharacterOf(sender);
            // A snapshot of the peer's bag stacks by key. A null snapshot, or a key it lacks,
            // gives a baseline of 0.
            var baseline = CharacterServer.BaselineOf(sender);
            var d = new Delivery { Id = _nextDelivery++, Peer = sender, Name = name, What = "take", At = Time.time };
            var note = new List<Vector2i>();
            int gone = 0, rareTaken = 0, legendaryTaken = 0;
            foreach (var l in lines)
            {
                int x = l[0], y = l[1];
                var item = ch.Inv.GetItemAt(x, y);
                // Each line must still match the slot exactly: the same signature, the same stack
                // the client saw, and a take amount between 1 and that stack. A mismatched line is
                // counted as stale and skipped without refusing the others.
                if (item == null || SharedChest.Sig(item) != l[2] || item.m_stack != l[3] || l[4] < 1 || l[4] > item.m_stack)
                {
                    gone++;     // somebody else got to it first
                    continue;
                }
                // The clone carries the taken amount. Taking the whole stack removes the item from
                // the list; otherwise the stack shrinks in place, so a stack of 50 with 20 taken
                // leaves 30.
                var taken = item.Clone();
                taken.m_stack = l[4];
                if (l[4] == item.m_stack)
                    ch.Inv.GetAllItems().Remove(item);
                else
                    item.m_stack -= l[4];
                string key = SharedChest.Key(taken);
                d.Lines.Add(new Line
                {
                    Chest = id, Item = SharedChest.Pack(taken), Key = key, Stack = l[4],
                    Unique = SharedChest.Unique(taken),
                    Baseline = baseline != null && baseline.Stacks.TryGetValue(key, out int base0) ? base0 : 0
                });
                // The note coordinates are echoed back unchanged, one per kept line, at the same
                // index as d.Lines.
                note.Add(new Vector2i(l[5], l[6]));
                // Rarity is counted per line, not per item, for the Credit call below.
                var r = LootRoller.GetRarity(taken);
                if (r == LootRarity.Rare) rareTaken++;
                else if (r == LootRarity.Legendary) legendaryTaken++;
            }
            // Refused only when no line survived. A single-line request gets the wording about
            // someone else getting there first.
            if (d.Lines.Count == 0)
            {
                Refuse(sender, reqId, n == 1 ? "That has changed: someone else got to it first." : "Nothing there anymore.");
                return;
            }
            // The chest is committed and the delivery stored before the journal lines, because
            // each journal id is built from the delivery id and the line index.
            Commit(ch);
            Deliveries[d.Id] = d;
            for (int i = 0; i < d.Lines.Count; i++)
            {
                var l = d.Lines[i];
                l.JId = SharedChestJournal.LineId(d.Id, i);
                SharedChestJournal.Took(l.JId, ch.Zdo, l.Item, l.Key, l.Stack, name);
            }
            // Called only when at least one rare or legendary line was taken.
            if (rareTaken > 0 || legendaryTaken > 0)
                CharacterServer.Credit(name, 0, rareTaken, legendaryTaken);
            Takes += d.Lines.Count;
            // The took reply carries the request id, the delivery id the client must ack with, the
            // territory player id, the chest id and the count, then each packed item with its note
            // coordinates.
            var r2 = new ZPackage();
            r2.Write("took");
            r2.Write(reqId);
            r2.Write(d.Id);
            r2.Write(TerritoryServerPlayerId(sender));
            r2.Write(id);
            r2.Write(d.Lines.Count);
            for (int i = 0; i < d.Lines.Count; i++)
            {
                r2.Write(d.Lines[i].Item);
                r2.Write(note[i].x);
                r2.Write(note[i].y);
            }
            Send(sender, r2);
            Note($"{name} took {Describe(d)} from {id}" + (gone > 0 ? $" ({gone} stale)" : ""));
        }

        // --------------------------------------------------------------- put IN

        // Each line is an escrowed item. A placeable line reserves its slot and is held
        // in escrow; the chest gains it in Confirm, or the slot is freed in Dropped.
        private static void Put(long sender, ZPackage pkg)
        {
            // Put layout: chest id, request id, quick-stack flag, line count, then per line an
            // escrow id, a packed item and the wanted x and y.
            ZDOID id = pkg.ReadZDOID();
            long reqId = pkg.ReadLong();
            bool quickStack = pkg.ReadBool();
            int n = pkg.ReadInt();
            // Out-of-range counts return before anything is read or ended in the ledger.
            if (n < 1 || n > 64)
                return;
            var lines = new List<KeyValuePair<long, byte[]>>();
            var wanted = new List<Vector2i>();
            for (int i = 0; i < n; i++)
            {
                lines.Add(new KeyValuePair<long, byte[]>(pkg.ReadLong(), pkg.ReadByteArray()));
                wanted.Add(new Vector2i(pkg.ReadInt(), pkg.ReadInt()));
            }
            // A quick stack needs no open view and reaches QuickStack.Range plus 3. A normal put
            // needs the chest open and stay within 10 units.
            Chest ch = ForRequest(sender, id, !quickStack, quickStack ? QuickStack.Range + 3f : 10f, out var why);
            if (ch == null)
            {
                // When the whole request is refused, each line's escrow is ended with the flag
                // true and the reason. Confirm passes false.
                foreach (var l in lines)
                    EscrowLedger.End(sender, l.Key, true, why);
                Refuse(sender, reqId, why);
                return;
            }
            Session session = SessionOf(id, true);
            // The session is attached so that TryPlace counts reservations, including those made
            // by earlier lines of this same request.
            ch.Session = session;
            string name = CharacterServer.CharacterOf(sender);
            int held = 0;
            for (int i = 0; i < n; i++)
            {
                long escrow = lines[i].Key;
                ItemDrop.ItemData item = SharedChest.Unpack(lines[i].Value);
                int tx = -1, ty = -1;
                // The first matching reason wins: an unreadable item, then a quest item, then no
                // placement. A null reason means the line can be held.
                string no = item == null ? "That item can't go into a chest."
                    : item.m_shared.m_questItem ? "Quest items stay with you."
                    : !TryPlace(ch, item, wanted[i].x, wanted[i].y, quickStack, out tx, out ty)
                        ? (quickStack ? "No room for that in the chest." : "The chest is full.")
                    : null;
                if (no != null)
                {
                    EscrowLedger.End(sender, escrow, true, no);
                    continue;
                }
                // The reservation is added before Hold, so later lines avoid this slot. If Hold
                // fails, the reservation is taken out again.
                var r = new Reservation { Peer = sender, X = tx, Y = ty, Amount = item.m_stack, Key = SharedChest.Key(item) };
                session.Reserved.Add(r);
                var claim = new EscrowClaim();
                claim.Add(r.Key, item.m_stack);
                // Hold returns null on success. Its callbacks later run Confirm to place the item
                // or Dropped to free the slot. The name is captured now, so Confirm mails to this
                // character.
                string failed = EscrowLedger.Hold(sender, "chest put", claim,
                    () => Confirm(sender, name, escrow, id, r, item),
                    reason => Dropped(sender, escrow, id, r, reason));
                if (failed != null)
                {
                    session.Reserved.Remove(r);
                    EscrowLedger.End(sender, escrow, true, failed);
                }
                else
                    held++;
            }
            // The broadcast lets viewers see the new reservations, since StatePackage writes them.
            // A partial refusal still carries the request id.
            if (held > 0)
                Broadcast(session, ch.Inv);
            if (held < n)
                Refuse(sender, reqId, held == 0 ? "That didn't go into the chest." : "Some of it didn't fit and went back to your bags.");
        }

        /// <summary>
        /// Removes the reservation first, so AddAnywhere does not hold back the amount reserved for
        /// this same item.
        /// </summary>
        private static void Confirm(long peer, string name, long escrow, ZDOID id, Reservation r, ItemDrop.ItemData item)
        {
            Session session;
            if (Sessions.TryGetValue(id, out session))
                session.Reserved.Remove(r);
            Chest ch = Load(id, out var why);
            int held = 0;
            if (ch != null)
            {
                // Tries the reserved slot first. If that fails, it falls back to topping up and
                // filling any free slot. For example, 20 arrive, the slot now holds another item,
                // AddAnywhere fits 15, and 5 go by mail.
                held = PlaceAt(ch.Inv, item, r.X, r.Y) ? item.m_stack : AddAnywhere(ch, item);
                if (held > 0)
                    Commit(ch);
                if (held > 0)
                    SharedChestJournal.Put(ch.Zdo, SharedChest.Pack(item), SharedChest.Key(item), held, name);
            }
            // Whatever did not fit, or everything if the chest is gone, is mailed to the character
            // who put it. It is placed near the chest's ZDO when there is one.
            if (held < item.m_stack)
            {
                // What doesn't fit goes back by mail.
                var rest = item.Clone();
                rest.m_stack = item.m_stack - held;
                Mail(name, new List<ItemDrop.ItemData> { rest }, "From a chest",
                    "The chest you put this in was gone, so it came to you by mail.", ch != null ? ch.Zdo : null);
            }
            Puts++;
            // The escrow is ended with the flag false even when part of the item went by mail.
            EscrowLedger.End(peer, escrow, false, null);
            Note($"{name} put {SharedChest.PrefabOf(item)} x{item.m_stack} into {id} at {r.X},{r.Y}" + (held < item.m_stack ? " (rest by mail)" : ""));
        }

        /// <summary>
        /// Undoes a reservation whose escrow did not complete and shows the freed slot to the
        /// viewers. A null reason skips ending the escrow and is logged as the player having left.
        /// </summary>
        private static void Dropped(long peer, long escrow, ZDOID id, Reservation r, string reason)
        {
            Session session;
            if (Sessions.TryGetValue(id, out session))
            {
                session.Reserved.Remove(r);
                Chest ch = Load(id, out var why);
                if (ch != null)
                    Broadcast(session, ch.Inv);   // the reserved slot is free again
                // Drops the session once no viewers or reservations remain.
                if (session.Viewers.Count == 0 && session.Reserved.Count == 0)
                    Sessions.Remove(id);
            }
            if (reason != null)
                EscrowLedger.End(peer, escrow, true, reason);
            Note($"put into {id} dropped: {reason ?? "the player left"}");
        }

        // -------------------------------------------------------- move in place

        private static void Move(long sender, ZPackage pkg)
        {
            // Move layout: chest id, request id, source x and y, signature, stack seen, amount,
            // then destination x and y. Success sends no reply of its own; the broadcast from
            // Commit answers it.
            ZDOID id = pkg.ReadZDOID();
            long requested = pkg.ReadLong();
            int x = pkg.ReadInt(), y = pkg.ReadInt(), sig = pkg.ReadInt(), stack = pkg.ReadInt();
            int take = pkg.ReadInt(), toX = pkg.ReadInt(), toY = pkg.ReadInt();
            Chest ch = ForRequest(sender, id, true, 10f, out var why);
            if (ch == null)
            {
                Refuse(sender, requested, why);
                return;
            }
            var inv = ch.Inv;
            var src = inv.GetItemAt(x, y);
            // Applies the same staleness check as Take. A source that changed since the client saw
            // it refuses the whole move.
            if (src == null || SharedChest.Sig(src) != sig || src.m_stack != stack || take < 1 || take > src.m_stack)
            {
                Refuse(sender, requested, "That has changed: someone else got to it first.");
                return;
            }
            // A destination outside the grid is refused with an empty reason.
            if (toX < 0 || toY < 0 || toX >= inv.GetWidth() || toY >= inv.GetHeight())
            {
                Refuse(sender, requested, null);
                return;
            }
            // A RESERVED slot is off limits either way: as a drop it would grow into
            // the put's arriving stack; as a source the eventual refusal would bring
            // the items back to a slot that no longer holds them.
            if (ReservedSlot(ch.Session, toX, toY) || ReservedSlot(ch.Session, x, y))
            {
                Refuse(sender, requested, "Something is on its way into that slot.");
                return;
            }
            var dst = inv.GetItemAt(toX, toY);
            // Moving onto the same item does nothing and sends nothing.
            if (dst == src)
                return;
            // To an empty slot, a whole stack is repositioned; otherwise a split is cloned there
            // and the source shrinks by the amount.
            if (dst == null)
            {
                if (take == src.m_stack)
                    src.m_gridPos = new Vector2i(toX, toY);
                else
                {
                    var part = src.Clone();
                    part.m_stack = take;
                    part.m_gridPos = new Vector2i(toX, toY);
                    src.m_stack -= take;
                    inv.GetAllItems().Add(part);
                }
            }
            else if (SharedChest.Stacks(dst, src))
            {
                // Merging moves only what fits. With a destination of 45 out of 50 and a take of
                // 10, room is 5, so the source loses 5 and the rest stays. A source emptied this
                // way is removed.
                int room = Mathf.Min(take, dst.m_shared.m_maxStackSize - dst.m_stack);
                if (room <= 0)
                {
                    Refuse(sender, requested, null);
                    return;
                }
                dst.m_stack += room;
                src.m_stack -= room;
                if (src.m_stack <= 0)
                    inv.GetAllItems().Remove(src);
            }
            else if (take == src.m_stack)
            {
                // A different item takes part in a swap only when the whole source stack moves.
                dst.m_gridPos = src.m_gridPos;
                src.m_gridPos = new Vector2i(toX, toY);
            }
            else
            {
                // A partial amount dropped onto a different item is refused.
                Refuse(sender, requested, null);
                return;
            }
            Commit(ch);
            Moves++;
        }

        // -------------------------------------------------------------- the ack

        // Per line: how much did not fit into the bags.
        private static void Ack(long sender, ZPackage pkg)
        {
            // Ack layout: the delivery id, a count, then pairs of line index and the amount that
            // did not fit. At most 64 pairs are read.
            long reqId = pkg.ReadLong();
            int n = pkg.ReadInt();
            var back = new List<KeyValuePair<int, int>>();
            for (int i = 0; i < n && i < 64; i++)
                back.Add(new KeyValuePair<int, int>(pkg.ReadInt(), pkg.ReadInt()));
            Delivery d;
            // Ignored when the delivery is unknown, belongs to another peer, or was already acked,
            // so only the first ack counts.
            if (!Deliveries.TryGetValue(reqId, out d) || d.Peer != sender || d.Acked)
                return;
            d.Acked = true;
            foreach (var b in back)
            {
                if (b.Key < 0 || b.Key >= d.Lines.Count)
                    continue;
                var l = d.Lines[b.Key];
                // Clamped to the line. A line of 10 reported as 15 returns 10, and a negative
                // report returns nothing.
                int give = Mathf.Clamp(b.Value, 0, l.Stack);
                if (give == 0)
                    continue;
                // The bags had no room for this part: it goes back.
                l.Stack -= give;
                Rejected += give;
                GiveBack(d.Name, l, give, "no room in the bags");
            }
            // Lines fully given back are removed. A delivery with none left is removed at once,
            // without waiting for a save.
            d.Lines.RemoveAll(l => l.Stack <= 0);
            if (d.Lines.Count == 0)
                Deliveries.Remove(reqId);
        }

        /// <summary>
        /// True while the peer has any acked delivery that a good save has not settled yet.
        /// </summary>
        public static bool HasAcked(long peer)
        {
            return Deliveries.Values.Any(d => d.Peer == peer && d.Acked);
        }

        // Called at every good save of a peer's inventory: acked deliveries are settled
        // for good and their journal lines finalised.
        public static void OnGoodSave(long peer)
        {
            // The ids are copied into a list first, because the dictionary is changed inside the
            // loop.
            foreach (var d in Deliveries.Values.Where(d => d.Peer == peer && d.Acked).Select(d => d.Id).ToList())
            {
                foreach (var l in Deliveries[d].Lines)
                    SharedChestJournal.Final(l.JId);
                Deliveries.Remove(d);
            }
        }

        // ------------------------------------------------------------ give back

        // A peer is leaving: close its views and give back what was still on its way.
        // A unique line that its last good save already holds beyond the baseline is kept.
        public static void Forget(long peer, SaveSummary lastGood)
        {
            // Removes the peer from every session, but leaves empty sessions for Tick to clear.
            foreach (Session s in Sessions.Values)
                s.Viewers.Remove(peer);
            // Covers every delivery of the peer, acked or not, and removes each before its lines
            // are handled.
            foreach (var v in Deliveries.Values.Where(x => x.Peer == peer).ToList())
            {
                Deliveries.Remove(v.Id);
                foreach (var l in v.Lines.Where(l => l.Stack > 0))
                {
                    int saved = lastGood != null && lastGood.Stacks.TryGetValue(l.Key, out int s1) ? s1 : 0;
                    // Only unique lines can be kept. With a baseline of 0 and a stack of 1, a save
                    // holding 1 keeps it. With a null save, every line goes back. Pull lines are
                    // never unique.
                    if (l.Unique && lastGood != null && saved >= l.Baseline + l.Stack)
                    {
                        Kept += l.Stack;
                        SharedChestJournal.Final(l.JId);
                        // Logs the part of the key before the first '|'.
                        Note($"{v.Name} left; {l.Key.Split('|')[0]} x{l.Stack} is in their stored save: not returned");
                        continue;
                    }
                    Returned += l.Stack;
                    // The reason given depends on whether the player acked before leaving.
                    GiveBack(v.Name, l, l.Stack, v.Acked ? "left before a save showed it" : "left before it arrived");
                    SharedChestJournal.Final(l.JId);
                }
            }
        }

        // A pull out of chests, tracked like a take: one line per item, the whole
        // stack on that line.
        public static long TrackPull(long peer, List<KeyValuePair<ZDOID, ItemDrop.ItemData>> lines)
        {
            // Returns 0, which is never a delivery id, when inactive, when the list is empty, or
            // when the peer has no character.
            if (!Active || lines.Count == 0)
                return 0;
            string who = CharacterServer.CharacterOf(peer);
            if (who == null)
                return 0;
            var d = new Delivery { Id = _nextDelivery++, Peer = peer, Name = who, What = "pull", At = Time.time };
            foreach (var l in lines)
            {
                // Packs one item with stack 1 and keeps the count in Stack. For example, 37 of an
                // item becomes Item at stack 1 and Stack 37, and Materialize rebuilds it in chunks
                // of the maximum stack. Baseline stays 0.
                var item = l.Value.Clone();
                int total = item.m_stack;
                item.m_stack = 1;
                d.Lines.Add(new Line
                {
                    Chest = l.Key, Item = SharedChest.Pack(item),
                    Key = SharedChest.Key(item), Stack = total, Unique = false
                });
            }
            Deliveries[d.Id] = d;
            for (int i = 0; i < d.Lines.Count; i++)
            {
                var l = d.Lines[i];
                l.JId = SharedChestJournal.LineId(d.Id, i);
                // A pull carries only the chest id, so the journal gets the ZDO looked up by that
                // id.
                var store = ZDOMan.instance.GetZDO(l.Chest);
                SharedChestJournal.Took(l.JId, store, l.Item, l.Key, l.Stack, who);
            }
            return d.Id;
        }

        // -------------------------------------------------------------- helpers

        // An open container changed: show it to everyone looking at it.
        public static void Changed(Container c)
        {
            // Acts only when a session exists for the container's ZDO. It then broadcasts that
            // container's current inventory without loading or committing.
            ZNetView view = SharedChest.ViewOf(c);
            Session s;
            if (view == null || !view.IsValid() || !Sessions.TryGetValue(view.GetZDO().m_uid, out s))
                return;
            Broadcast(s, c.GetInventory());
        }

        // Back into the chest the items came from; what the chest has no room for goes by mail.
        private static void GiveBack(string name, Line line, int amount, string why)
        {
            // Rebuilds the amount as stacks and adds each to the source chest. Whatever does not
            // fit, or all of it when the chest is gone, is collected to be mailed.
            var items = Materialize(line, amount);
            var ch = Load(line.Chest, out _);
            var left = new List<ItemDrop.ItemData>();
            foreach (var it in items)
            {
                int fit = ch != null ? AddAnywhere(ch, it) : 0;
                if (fit < it.m_stack)
                {
                    var rest = it.Clone();
                    rest.m_stack = it.m_stack - fit;
                    left.Add(rest);
                }
            }
            // Commits only when at least part went in, that is when the mailed total is below the
            // amount.
            if (ch != null && left.Sum(i => i.m_stack) < amount)
                Commit(ch);
            // The journal records only what returned to the chest. For example, 30 given back with
            // 12 mailed records 18.
            SharedChestJournal.Returned(line.JId, amount - left.Sum(i => i.m_stack));
            if (left.Count > 0)
            {
                Mail(name, left, "From a chest",
                    "This was on its way from a chest to your bags. The chest had no room for it again, so it came to you by mail.",
                    ch != null ? ch.Zdo : ZDOMan.instance?.GetZDO(line.Chest));
            }
            Note($"{name}: {line.Key.Split('|')[0]} x{amount} back to {line.Chest} ({why})" +
                 (left.Count > 0 ? ", the rest by mail" : ""));
        }

        /// <summary>
        /// Splits an amount into stacks of at most the item's maximum, so 130 with a maximum of 50
        /// gives 50, 50 and 30. An unreadable item logs an error and gives an empty list.
        /// </summary>
        private static List<ItemDrop.ItemData> Materialize(Line line, int amount)
        {
            var items = new List<ItemDrop.ItemData>();
            var proto = SharedChest.Unpack(line.Item);
            if (proto == null)
            {
                Plugin.Log.LogError($"Shared chest: could not rebuild {line.Key} x{amount}");
                return items;
            }
            // The floor of 1 keeps the loop finite when the maximum stack is zero.
            int max = Mathf.Max(1, proto.m_shared.m_maxStackSize);
            while (amount > 0)
            {
                var s = proto.Clone();
                s.m_stack = Mathf.Min(max, amount);
                amount -= s.m_stack;
                items.Add(s);
            }
            return items;
        }

        // ------------------------------------------------ reading the chest

        // Sent by the Postmaster when mail is on; otherwise dropped at the chest's place.
        private static void Mail(string name, List<ItemDrop.ItemData> items, string subject, string body, ZDO near)
        {
            // An empty list is a no-op. Mailed counts items, not stacks.
            if (items.Count == 0)
                return;
            Mailed += items.Sum(i => i.m_stack);
            // Goes by mail only when the mail server is active and a character name is known. The
            // items are stored with their prefab, stack, quality and rarity.
            if (MailServer.Active && !string.IsNullOrEmpty(name))
            {
                var stored = items.Select(i => new Social.StoredItem
                {
                    Data = Social.StoredItem.Pack(i), Prefab = SharedChest.PrefabOf(i),
                    Name = SharedChest.PrefabOf(i), Stack = i.m_stack, Quality = i.m_quality,
                    Rarity = (int)LootRoller.GetRarity(i)
                }).ToList();
                MailServer.Deliver(name, "Postmaster", subject, body, 0, stored, 0, true, null);
                return;
            }
            // Otherwise each item is dropped one unit above the chest's position, or at the world
            // origin when no ZDO was given, and a warning is logged.
            var where = near != null ? near.GetPosition() + Vector3.up : Vector3.zero;
            foreach (var it in items)
                ItemDrop.DropItem(it, it.m_stack, where, Quaternion.identity);
            Plugin.Log.LogWarning($"Shared chest: no mailbox; dropped {string.Join(", ", items.Select(i => SharedChest.PrefabOf(i) + " x" + i.m_stack))} at {where} for {name}");
        }

        private static Container LiveOf(ZDO zdo)
        {
            // Returns the Container under the scene instance of this ZDO, or null when its zone is
            // not loaded here.
            if (zdo == null || ZNetScene.instance == null)
                return null;
            var view = ZNetScene.instance.FindInstance(zdo);
            return view != null ? view.GetComponentInChildren<Container>() : null;
        }

        // The chest as an inventory.
        private sealed class Chest
        {
            /// <summary>
            /// Zdo is always set, Inv is the inventory to change, and Session may be null when
            /// nobody has the chest open.
            /// </summary>
            public ZDO Zdo;
            public Container Live;     // the instance, if its zone is loaded right now
            public Inventory Inv;
            public Session Session;
        }

        /// <summary>
        /// Refuses when the ZDO is missing or owned by another peer. An unowned ZDO, with owner 0,
        /// is accepted and claimed later by Commit.
        /// </summary>
        private static Chest Load(ZDOID id, out string why)
        {
            why = null;
            var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            if (zdo == null)
            {
                why = "That chest is gone.";
                return null;
            }
            long owner = zdo.GetOwner();
            if (owner != 0 && owner != ZDOMan.GetSessionID())
            {
                why = "Someone else's game holds that chest right now. Try again in a moment.";
                return null;
            }

            // A loaded chest reloads its items from the ZDO, so each request starts from what is
            // stored rather than from what the instance held.
            Container c = LiveOf(zdo);
            Inventory inv;
            if (c != null)
            {
                LoadMethod.Invoke(c, null);          // from the ZDO, every time
                inv = c.GetInventory();
            }
            else
            {
                // Its zone is not loaded on this server. Build the inventory vanilla
                // would (prefab size), load the saved items, and grow it to hold every
                // saved row.
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                var defn = prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;
                if (defn == null)
                {
                    why = "That isn't a chest.";
                    return null;
                }
                // An unloaded chest gets a new Inventory sized from the prefab's Container, filled
                // from the ZDO's stored items when there are any.
                inv = new Inventory(defn.m_name, null, defn.m_width, defn.m_height);
                byte[] data = zdo.GetByteArray(ZDOVars.s_items, null);
                if (data != null)
                    inv.Load(new ZPackage(data));
                // Grows the height to fit the lowest saved row. For example, items in rows 0 to 5
                // of a 4-row prefab give 6 rows. An empty chest gives 0 and no change.
                int rows = inv.GetAllItems().Select(i => i.m_gridPos.y + 1).DefaultIfEmpty(0).Max();
                if (rows > inv.GetHeight())
                    inv.SetHeight(rows);
            }
            Sessions.TryGetValue(id, out var s);
            return new Chest { Zdo = zdo, Live = c, Inv = inv, Session = s };
        }

        // After a change: own the ZDO if nobody does, mark the inventory changed, write
        // the items to the ZDO when no instance is loaded, and show whoever has it open.
        private static void Commit(Chest ch)
        {
            // Claims an unowned ZDO, so a later Load on this server accepts it.
            if (ch.Zdo.GetOwner() == 0)
                ch.Zdo.SetOwner(ZDOMan.GetSessionID());
            InventoryChanged.Invoke(ch.Inv, new object[] { false, false });
            // Without a loaded instance, the inventory is serialized straight into the ZDO's
            // items.
            if (ch.Live == null)
            {
                var pkg = new ZPackage();
                ch.Inv.Save(pkg);
                ch.Zdo.Set(ZDOVars.s_items, pkg.GetArray());
            }
            // A Chest loaded before its session existed finds that session here, so a session
            // created in between still gets the broadcast.
            if (ch.Session == null)
                Sessions.TryGetValue(ch.Zdo.m_uid, out ch.Session);
            if (ch.Session != null)
                Broadcast(ch.Session, ch.Inv);
        }

        /// <summary>
        /// Any reservation at the slot blocks it, whatever its item.
        /// </summary>
        private static bool ReservedSlot(Session s, int x, int y)
        {
            return s != null && s.Reserved.Any(r => r.X == x && r.Y == y);
        }

        /// <summary>
        /// The total amount promised to the slot by every reservation there, or 0 without a
        /// session.
        /// </summary>
        private static int ReservedAt(Session s, int x, int y)
        {
            return s == null ? 0 : s.Reserved.Where(r => r.X == x && r.Y == y).Sum(r => r.Amount);
        }

        // Where `item`'s stack goes, for a put. stackOnly: only if the chest already
        // holds that item. False: any free slot too.
        private static bool TryPlace(Chest ch, ItemDrop.ItemData item, int x, int y, bool stackOnly, out int tx, out int ty)
        {
            // Tries, in order, the wanted slot, the first existing stack of the same item in
            // row-major order, and the first empty unreserved slot. It returns false with -1, -1
            // when none fits.
            tx = ty = -1;
            var inv = ch.Inv;
            int w = inv.GetWidth(), h = inv.GetHeight();
            int max = item.m_shared.m_maxStackSize;
            // A quick stack is allowed only when the chest already holds something with the same
            // shared name. After that, the empty-slot scan below still applies.
            if (stackOnly && !inv.ContainsItemByName(item.m_shared.m_name))
                return false;
            // Reservations count as occupied, so room promised to a put that has not
            // arrived yet is neither sold twice nor overwritten.
            string key = SharedChest.Key(item);
            bool Fits(int px, int py)
            {
                if (px < 0 || py < 0 || px >= w || py >= h)
                    return false;
                var at = inv.GetItemAt(px, py);
                // An empty slot fits when it is unreserved, or when it is stackable and every
                // reservation there has the same key. For example, with a maximum of 50 and 30
                // reserved, 15 fits but 25 does not.
                if (at == null)
                    return !ReservedSlot(ch.Session, px, py)
                        || (max > 1 && ch.Session.Reserved.Where(r => r.X == px && r.Y == py).All(r => r.Key == key)
                            && ReservedAt(ch.Session, px, py) + item.m_stack <= max);
                // An occupied slot must stack with the item, and the existing stack plus
                // reservations plus the new stack must stay within the maximum.
                return SharedChest.Stacks(at, item)
                    && at.m_stack + ReservedAt(ch.Session, px, py) + item.m_stack <= max;
            }
            if (Fits(x, y))
            {
                tx = x;
                ty = y;
                return true;
            }
            // The search among existing stacks applies only to stackable items. Fits still checks
            // capacity there.
            if (max > 1)
            {
                foreach (var at in inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                {
                    if (SharedChest.Stacks(at, item) && Fits(at.m_gridPos.x, at.m_gridPos.y))
                    {
                        tx = at.m_gridPos.x;
                        ty = at.m_gridPos.y;
                        return true;
                    }
                }
            }
            // This scan skips every reserved slot outright, unlike Fits, so it never shares a
            // reserved empty slot.
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    if (inv.GetItemAt(col, row) == null && !ReservedSlot(ch.Session, col, row))
                    {
                        tx = col;
                        ty = row;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Places the whole stack at one slot or nothing, ignoring reservations. It returns false
        /// when the slot is off the grid, holds another item, or would overflow.
        /// </summary>
        private static bool PlaceAt(Inventory inv, ItemDrop.ItemData item, int x, int y)
        {
            if (x < 0 || y < 0 || x >= inv.GetWidth() || y >= inv.GetHeight())
                return false;
            var at = inv.GetItemAt(x, y);
            if (at == null)
            {
                // An empty slot gets an unequipped clone at that position.
                var mine = item.Clone();
                mine.m_gridPos = new Vector2i(x, y);
                mine.m_equipped = false;
                inv.GetAllItems().Add(mine);
                return true;
            }
            if (!SharedChest.Stacks(at, item) || at.m_stack + item.m_stack > at.m_shared.m_maxStackSize)
                return false;
            at.m_stack += item.m_stack;
            return true;
        }

        // Top up what is there, then any free slot. Returns how much went in.
        private static int AddAnywhere(Chest ch, ItemDrop.ItemData item)
        {
            // Tops up existing stacks first, then fills empty unreserved slots in row-major order,
            // and returns how much went in. The item passed in is not changed.
            var inv = ch.Inv;
            var s = ch.Session ?? (Sessions.TryGetValue(ch.Zdo.m_uid, out var g) ? g : null);
            int left = item.m_stack;
            int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
            if (max > 1)
            {
                // Iterates a copy of the item list.
                foreach (var i in inv.GetAllItems().ToList())
                {
                    if (left <= 0)
                        break;
                    if (SharedChest.Stacks(i, item))
                    {
                        // Leaves room for reservations. For example, a stack of 40 with a maximum
                        // of 50 and 5 reserved receives at most 5.
                        int give = Mathf.Min(left, max - i.m_stack - ReservedAt(s, i.m_gridPos.x, i.m_gridPos.y));
                        if (give > 0)
                        {
                            i.m_stack += give;
                            left -= give;
                        }
                    }
                }
            }
            for (int row = 0; row < inv.GetHeight() && left > 0; row++)
            {
                for (int col = 0; col < inv.GetWidth() && left > 0; col++)
                {
                    if (inv.GetItemAt(col, row) == null && !ReservedSlot(s, col, row))
                    {
                        var mine = item.Clone();
                        // Free slots get chunks of the maximum stack, so 120 with a maximum of 50
                        // fills three slots with 50, 50 and 20.
                        mine.m_stack = Mathf.Min(left, max);
                        mine.m_gridPos = new Vector2i(col, row);
                        mine.m_equipped = false;
                        inv.GetAllItems().Add(mine);
                        left -= mine.m_stack;
                    }
                }
            }
            return item.m_stack - left;
        }

        // The peer's own character body.
        private static ZDO CharacterZdo(long peer)
        {
            // Returns null when the peer is unknown or has no character id.
            var np = ZNet.instance.GetPeer(peer);
            if (np == null || np.m_characterID.IsNone())
                return null;
            return ZDOMan.instance.GetZDO(np.m_characterID);
        }

        private static long TerritoryServerPlayerId(long peer)
        {
            // A result of 0 is what Rights reads as having no character.
            return ValheimMMO.Territory.TerritoryServer.PlayerIdOfPeer(peer);
        }

        // Different characters on ONE account belong to one player.
        private static bool SameAccount(long creator, long peer)
        {
            // Creator 0, a missing record or an empty account gives false. Otherwise the creator's
            // account and the requester's current character's account must be equal.
            var a = creator != 0 ? CharacterServer.ByPlayerId(creator)?.Account : null;
            var b = CharacterServer.ByName(CharacterServer.CharacterOf(peer))?.Account;
            return !string.IsNullOrEmpty(a) && a == b;
        }

        private static string Rights(long peer, Container c, float reach)
        {
            // The checks run in order, and the first failing reason is returned; null means
            // allowed. Distance is measured from the peer's character body to the chest.
            long spid = TerritoryServerPlayerId(peer);
            if (spid == 0)
                return "Pick a character first.";
            var me = CharacterZdo(peer);
            if (me == null || Vector3.Distance(me.GetPosition(), c.transform.position) > reach)
                return "You are too far from that chest.";
            if (DeathSystem.GhostOn(me))
                return "Spirits can't reach into chests.";
            if (CharacterServer.IsVisitorPeer(peer))
                return "Visitors from other realms can't use player-built chests here.";
            // A private chest admits its creator and characters on the same account. Anyone else
            // is let through only by a GM bypass, which is noted. Public chests pass, and any
            // other privacy setting is refused.
            if (c.m_privacy == Container.PrivacySetting.Private)
            {
                var creator = c.GetComponentInParent<Piece>();
                if (creator == null || (creator.GetCreator() != spid && !SameAccount(creator.GetCreator(), peer)))
                {
                    if (!GmBypass.ForPeer(peer, false))
                        return "That chest is private.";
                    string owner = creator != null ? CharacterServer.ByPlayerId(creator.GetCreator())?.Name : null;
                    Server.GmBypass.Note(peer, "chest", owner ?? "someone", "opened a private shared chest");
                }
            }
            else if (c.m_privacy != Container.PrivacySetting.Public)
                return "You can't open that.";
            // The ward of the territory the chest stands in must allow containers.
            if (!Territory.TerritoryServer.AllowedFor(peer, c.transform.position, Territory.WardPerm.Containers))
                return "A ward doesn't let you open that.";
            return null;
        }

        /// <summary>
        /// Returns the existing session. Without create, a missing session gives null.
        /// </summary>
        private static Session SessionOf(ZDOID id, bool create)
        {
            Session s;
            if (Sessions.TryGetValue(id, out s) || !create)
                return s;
            return Sessions[id] = new Session { Id = id };
        }

        // Contents and the reserved slots.
        private static ZPackage StatePackage(string kind, Session s, Inventory inv)
        {
            // Package layout: the kind, the chest id, Seq, the serialized inventory bytes, the
            // reservation count, then x, y and amount for each reservation. Keys are not sent.
            var items = new ZPackage();
            inv.Save(items);
            var p = new ZPackage();
            p.Write(kind);
            p.Write(s.Id);
            p.Write(s.Seq);
            p.Write(items.GetArray());
            p.Write(s.Reserved.Count);
            foreach (var r in s.Reserved)
            {
                p.Write(r.X);
                p.Write(r.Y);
                p.Write(r.Amount);
            }
            return p;
        }

        private static void Broadcast(Session s, Inventory inv)
        {
            // Seq rises even when nobody is viewing, so the next open shows the changes made in
            // between.
            s.Seq++;
            if (s.Viewers.Count == 0)
                return;
            var p = StatePackage("state", s, inv);
            foreach (long id in s.Viewers)
                Send(id, p);
        }

        private static void Send(long peer, ZPackage pkg)
        {
            // Every message to a client uses this one routed RPC. The package's first string names
            // its kind.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ValheimMMO_SharedChestR", pkg);
        }
        private static void Tell(long peer, string text)
        {
            // Empty or null text sends nothing.
            if (string.IsNullOrEmpty(text))
                return;
            var p = new ZPackage();
            p.Write("msg");
            p.Write(text);
            Send(peer, p);
        }
        private static void Refuse(long peer, long req, string why)
        {
            // Counts the refusal and sends the request id with the reason, which is an empty
            // string when null.
            Refused++;
            var p = new ZPackage();
            p.Write("refused");
            p.Write(req);
            p.Write(why ?? "");
            Send(peer, p);
        }
        private static void Closed(long peer, ZDOID id, string why)
        {
            // Tells a viewer its view of the chest ended. An empty reason is the silent close that
            // Tick uses.
            var p = new ZPackage();
            p.Write("closed");
            p.Write(id);
            p.Write(why ?? "");
            Send(peer, p);
        }
        private static int LinesOf(long peer)
        {
            // Sums the lines of all the peer's deliveries, including acked ones waiting for a
            // save.
            return Deliveries.Values.Where(d => d.Peer == peer).Sum(d => d.Lines.Count);
        }

        private static string Describe(Delivery d)
        {
            // Lists each line as the key's first '|' part with its outstanding stack.
            return string.Join(", ", d.Lines.Select(l => l.Key.Split('|')[0] + " x" + l.Stack));
        }

        // ------------------------------------------------------------- the tick

        public static void Tick()
        {
            // Runs at most every 0.5 seconds and returns early when nothing is tracked. It then
            // closes stale views and drops empty sessions. Deliveries whose peer has been
            // disconnected more than 30 seconds, and who has no stored baseline, are given back
            // through Forget with no save. Those with a baseline are left alone here.
            if (Time.time < _nextTick)
                return;
            _nextTick = Time.time + 0.5f;
            if (Sessions.Count == 0 && Deliveries.Count == 0)
                return;
            bool on = Active;
            long session = ZDOMan.GetSessionID();
            foreach (Session s in Sessions.Values.ToList())
            {
                var zdo = ZDOMan.instance.GetZDO(s.Id);
                var live = LiveOf(zdo);
                // A chest-wide reason closes every viewer. The order is: feature off, chest gone,
                // owned elsewhere, not loaded.
                string why = !on ? "Shared chests are off."
                    : zdo == null ? "The chest is gone."
                    : zdo.GetOwner() != session ? "The chest is busy."
                    : live == null ? "The chest is too far away."
                    : null;
                foreach (long peer in s.Viewers.ToList())
                {
                    string w = why;
                    if (w == null)
                    {
                        var body = ZNet.instance.GetPeer(peer) != null ? CharacterZdo(peer) : null;
                        // Viewers may stray up to 14 units, more than the 10 units of reach for
                        // requests. A missing or distant body gets an empty reason, which means a
                        // silent close.
                        if (body == null || Vector3.Distance(body.GetPosition(), live.transform.position) > 14f)
                            w = "";   // walked off: a silent close
                    }
                    if (w != null)
                    {
                        s.Viewers.Remove(peer);
                        // Only peers still connected are sent the close.
                        if (ZNet.instance.GetPeer(peer) != null)
                            Closed(peer, s.Id, w);
                    }
                }
                // Sessions still holding reservations survive without viewers, until Dropped or
                // Confirm clear them.
                if (s.Viewers.Count == 0 && s.Reserved.Count == 0)
                    Sessions.Remove(s.Id);
            }
            // Deliveries of peers gone for more than 30 seconds with no stored baseline
            // are given back.
            foreach (var d in Deliveries.Values.Where(x => ZNet.instance.GetPeer(x.Peer) == null
                && Time.time - x.At > 30f).ToList())
                if (CharacterServer.BaselineOf(d.Peer) == null)
                    Forget(d.Peer, null);
        }

        // ----------------------------------------------------------- diagnostics

        public static object State()
        {
            // Builds an anonymous diagnostic snapshot: the sessions with viewer names and
            // reservations, the deliveries with their age in seconds, the counters, and the last
            // 30 log lines.
            return new
            {
                active = Active,
                sessions = Sessions.Values.Select(s => new
                {
                    id = s.Id.ToString(), seq = s.Seq,
                    viewers = s.Viewers.Select(v => CharacterServer.CharacterOf(v) ?? v.ToString()).ToArray(),
                    reserved = s.Reserved.Select(r => new { x = r.X, y = r.Y, stack = r.Amount, prefab = r.Key.Split('|')[0] }).ToArray()
                }).ToArray(),
                deliveries = Deliveries.Values.Select(d => new
                {
                    id = d.Id, to = d.Name, what = d.What, acked = d.Acked, age = Mathf.Round(Time.time - d.At), items = Describe(d)
                }).ToArray(),
                counters = new
                {
                    takes = Takes, puts = Puts, moves = Moves,
                    refused = Refused, returned = Returned, rejected = Rejected, mailed = Mailed, kept = Kept
                },
                log = Log.Skip(Math.Max(0, Log.Count - 30)).ToArray()
            };
        }

        public static object ChestState(ZDOID id)
        {
            // Loading here has the same side effect as a request, reloading a live container from
            // its ZDO. The problem field is whatever reason Load gave.
            Chest ch = Load(id, out var why);
            var zdo = ZDOMan.instance.GetZDO(id);
            return new
            {
                problem = why,
                owner = zdo?.GetOwner() ?? 0,
                mine = zdo != null && zdo.GetOwner() == ZDOMan.GetSessionID(),
                handled = ch?.Live != null && Handles(ch.Live, SharedChest.ViewOf(ch.Live)),
                live = ch?.Live != null,
                items = ch?.Inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                    .Select(i => new { x = i.m_gridPos.x, y = i.m_gridPos.y, prefab = SharedChest.PrefabOf(i), stack = i.m_stack, sig = SharedChest.Sig(i) }).ToArray()
            };
        }

        // Test: how much of an item fits into the chest.
        public static int TestFill(ZDOID id, ItemDrop.ItemData item)
        {
            // Throws with Load's reason when the chest cannot be loaded. It adds the item like a
            // give-back, commits when anything fit, and returns the amount placed.
            Chest ch = Load(id, out var why);
            if (ch == null)
                throw new InvalidOperationException(why);
            int n = AddAnywhere(ch, item);
            if (n > 0)
                Commit(ch);
            return n;
        }
    }
}
