/*
 * Runs salvage, reroll and raise requests as a round trip between a client and the server over two
 * routed RPCs, with the item and its price held under an escrow id. On the client, Ask checks the
 * request locally, pays the price, removes the item, records both under an escrow id and sends a
 * JSON Request. RPC_Done later matches the answer by that id, grants profession skill and passes
 * the Done to the caller's callback. On the server, RPC_Request rebuilds the item, Check validates
 * it again and builds an escrow claim, and EscrowPurchase.Run executes Apply, which changes the
 * item or makes salvage yields and delivers them by delivery journal or mail. Tick has to be
 * called repeatedly so the handlers get registered on each new routed RPC instance, and a client
 * has at most one request in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValheimMMO.Currency;
using ValheimMMO.Professions;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.Stats;
using ValheimMMO.Cosmetics;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Salvaging, rerolling and raising item marks on a server.
    ///
    /// The client pays and hands the item over under an escrow record. The
    /// server checks the item, the tools and the price again before it
    /// applies the change and delivers the result.
    /// </summary>
    public static class ReforgeServer
    {
        /// <summary>
        /// The server listens on RequestRpc and clients on DoneRpc. Tick registers each side by
        /// these exact strings, so both ends must agree on them.
        /// </summary>
        public const string RequestRpc = "ValheimMMO_ReforgeReq";
        public const string DoneRpc = "ValheimMMO_ReforgeDone";

        /// <summary>Lines for the log.</summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>Skips the station check (for tests).</summary>
        public static bool TestNoStation;

        /// <summary>
        /// Keeps Log as a rolling buffer of the latest 60 lines, each stamped with the UTC time.
        /// Adding a 61st line drops the oldest one.
        /// </summary>
        private static void Note(string line)
        {
            Log.Add(DateTime.UtcNow.ToString("HH:mm:ss") + " " + line);
            if (Log.Count > 60) Log.RemoveAt(0);
        }

        #region Handling
        /// <summary>
        /// The routed RPC instance the handlers were registered on. It is compared by reference, so
        /// a new instance after a reconnect gets registered exactly once.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        /// <summary>
        /// Clears the marker while networking is down, so the next instance is picked up. The
        /// server registers only the request handler, and a client registers only the answer
        /// handler.
        /// </summary>
        public static void Tick()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null) { _registeredOn = null; return; }
            if (_registeredOn == ZRoutedRpc.instance) return;
            _registeredOn = ZRoutedRpc.instance;
            if (ZNet.instance.IsServer()) _registeredOn.Register<string>(RequestRpc, RPC_Request);
            else _registeredOn.Register<string>(DoneRpc, RPC_Done);
        }

        /// <summary>True on a client that is connected to a server.</summary>
        public static bool Remote
        {
            get { return ZNet.instance != null && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null; }
        }
        #endregion

        #region Client: asking
        /// <summary>
        /// Answer callbacks keyed by escrow id. An entry is removed when its answer arrives. Busy
        /// and the guard in Ask read its count, which keeps the client to one pending request.
        /// </summary>
        private static readonly Dictionary<long, Action<Done>> Waiting = new Dictionary<long, Action<Done>>();

        /// <summary>The item that is away while the server decides (by escrow id).</summary>
        private static readonly Dictionary<long, ItemDrop.ItemData> Taken = new Dictionary<long, ItemDrop.ItemData>();

        /// <summary>
        /// The JSON body sent to the server. Item is the packed item, Stat is the enum name as
        /// text, and Gold and Items are what the client paid, with Items mapping each prefab name
        /// to its count.
        /// </summary>
        public class Request
        {
            public string Op;
            public string Stat;
            public string Item;
            public long Gold;
            public Dictionary<string, int> Items = new Dictionary<string, int>();
            /// <summary>What the item is escrowed under while the answer comes.</summary>
            public long EscrowId;
        }

        /// <summary>The server's answer to a request.</summary>
        public class Done
        {
            /// <summary>
            /// Op echoes the requested action. Ok and Why are filled by the server's finish step,
            /// and Gave holds one "count prefab" line for each salvage yield.
            /// </summary>
            public string Op;
            public string Why;
            public string Stat;      // reroll / raise: the new mark
            public string Was;       // the mark that was asked for
            public string Name;      // the item
            public List<string> Gave = new List<string>();
            public bool Ok;
            public float Skill;
            public float Tier;
            public int Rarity;
        }

        /// <summary>
        /// A snapshot for display: the escrow ids still waiting and a copy of the log lines.
        /// </summary>
        public static object ClientState()
        {
            return new { waiting = Waiting.Keys.ToArray(), log = Log.ToArray() };
        }

        public static bool Busy { get { return Waiting.Count > 0; } }

        /// <summary>Asks for a salvage, a reroll or a raise. The reply is handed to done on the client.</summary>
        public static string Ask(Player p, string op, ItemDrop.ItemData item, StatType stat, Action<Done> done, bool checkStation = true)
        {
            if (!Remote) return "Not connected to a server";
            if (Waiting.Count > 0) return "Wait for the last one to finish";

            // Picks the local precondition check by op, and an unknown op is refused before the
            // inventory is touched. A non-null string is a refusal that goes back to the caller.
            string why = op == "salvage" ? Reforge.CanSalvage(p, item, checkStation)
                : op == "reroll" ? Reforge.CanReroll(p, item, stat, checkStation, true)
                : op == "raise" ? Reforge.CanRaise(p, item, checkStation, true)
                : "Unknown action";
            if (why != null) return why;

            // Salvage has no price here, so it uses an empty ReforgeCost with zero gold and no
            // materials.
            ReforgeCost cost = op == "reroll" ? Reforge.RerollCost(item) : op == "raise" ? Reforge.RaiseCost(item) : new ReforgeCost();
            Request req = new Request { Op = op, Stat = stat.ToString(), Item = StoredItem.Pack(item), Gold = cost.Gold };
            List<ItemDrop.ItemData> taken = new List<ItemDrop.ItemData>();
            // Adds each priced material into req.Items, summing its count if a key repeats. It
            // also builds a fresh item of that prefab and count, so the escrow record lists what
            // left the character. A prefab that ItemCodec cannot build stays in req.Items but is
            // left out of that list.
            foreach (KeyValuePair<string, int> it in cost.Items)
            {
                int have;
                req.Items[it.Key] = (req.Items.TryGetValue(it.Key, out have) ? have : 0) + it.Value;
                var prefab = ItemCodec.NewItem(it.Key, it.Value, 1);
                if (prefab != null) taken.Add(prefab);
            }

            // The item and the price leave the character under an escrow
            // record that the server settles.
            if (op == "salvage" && Cosmetics.Transmog.BeforeLeave(p, item))
                Cosmetics.Transmog.Left(p, item, item.m_stack, "salvaged");
            // EscrowClient.Before and After bracket the payment, the removal, the escrow record
            // and the send.
            Server.EscrowClient.Before();
            if (!Reforge.Pay(p, cost)) return "Could not pay";
            p.GetInventory().RemoveItem(item);
            // The item being worked on goes first in the escrow list, ahead of the materials.
            taken.Insert(0, item);
            // Record returns the escrow id that keys Waiting and Taken and travels in the request.
            // The server drops any request whose id is 0.
            req.EscrowId = Server.EscrowClient.Record(cost.Gold, taken);
            Waiting[req.EscrowId] = done;
            Taken[req.EscrowId] = item;
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, JsonConvert.SerializeObject(req));
            Server.EscrowClient.After();
            // The item has left the inventory, so cached stats are marked for recalculation.
            StatCalculator.Invalidate();
            return null;
        }

        /// <summary>
        /// Accepts messages only from the server peer. EscrowId is read from the raw JSON because
        /// Done has no such field, and Reply adds it. An id that is not waiting is ignored, such as
        /// a second answer after the first one removed the entry.
        /// </summary>
        private static void RPC_Done(long sender, string json)
        {
            ZNetPeer server = ZNet.instance?.GetServerPeer();
            if (server == null || sender != server.m_uid) return;
            Done d; long escrowId;
            try
            {
                var jo = JObject.Parse(json);
                escrowId = (long?)jo["EscrowId"] ?? 0;
                d = jo.ToObject<Done>();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Reforge: unreadable answer: " + e.Message); return; }
            if (d == null || !Waiting.TryGetValue(escrowId, out var done)) return;
            Waiting.Remove(escrowId);

            // The client's own item object is used only to work out its profession and tier for
            // the skill gain.
            Taken.TryGetValue(escrowId, out var taken);
            Taken.Remove(escrowId);

            var p = Player.m_localPlayer;
            if (d.Ok && p != null && taken != null)
            {
                string disc = Reforge.ProfessionOf(taken).ToString();
                var t = ProfessionData.GearSkill(taken, Reforge.Tier(taken));
                // Salvage gives skill in the item's profession at weight 1. Unless that profession
                // is Enchanting, it also gives Enchanting skill based on tier and rarity. A reroll
                // uses weight 1 and a raise uses weight 2.
                if (d.Op == "salvage")
                {
                    ProfessionSkill.SkillUp(p, disc, t, 1f);
                    if (disc != CraftProfession.Enchanting.ToString())
                        ProfessionSkill.SkillUp(p, "Enchanting", ProfessionData.DisenchantSkill(Reforge.Tier(taken), LootRoller.GetRarity(taken)), 1f);
                }
                else ProfessionSkill.SkillUp(p, disc, t, d.Op == "raise" ? 2f : 1f);   // raising a mark is a bolder rework than a reroll
            }

            // An exception from the callback is logged here, so it does not escape the RPC
            // handler.
            try { if (done != null) done(d); }
            catch (Exception e) { Plugin.Log.LogError("Reforge: " + e); }
        }
        #endregion

        #region Seen by others + server side
        /// <summary>
        /// Serializes the Done and adds EscrowId, so the client can match the answer to its
        /// request. Nothing is sent when routing is missing or the peer is 0.
        /// </summary>
        private static void Reply(long peer, long escrowId, Done d)
        {
            if (ZRoutedRpc.instance == null || peer == 0) return;
            JObject o = JObject.FromObject(d);
            o["EscrowId"] = escrowId;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, DoneRpc, o.ToString(Formatting.None));
        }

        /// <summary>
        /// Gives the peer's reference position, or the origin when the peer is unknown. The result
        /// feeds the workshop discount lookup.
        /// </summary>
        private static Vector3 PositionOf(long peer)
        {
            ZNetPeer zp = ZNet.instance.GetPeer(peer);
            return zp == null ? Vector3.zero : zp.m_refPos;
        }

        /// <summary>
        /// Runs only on the server, and the sender must map to a character name. Unreadable JSON or
        /// an escrow id of 0 is dropped with no reply at all. A missing or unknown Stat falls back
        /// to StatType.Growth.
        /// </summary>
        private static void RPC_Request(long sender, string json)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string name = CharacterServer.CharacterOf(sender);
            if (name == null) return;

            Request req;
            try { req = JsonConvert.DeserializeObject<Request>(json); }
            catch { return; }
            if (req == null || req.EscrowId == 0) return;

            Done reply = new Done { Op = req.Op };
            ItemDrop.ItemData item = StoredItem.Unpack(req.Item);
            StatType stat = Enum.TryParse(req.Stat ?? "", out StatType st) ? st : StatType.Growth;

            // The one place that sets Ok and Why, writes the log line and replies. It is used for
            // refusals here and handed to EscrowPurchase.Run for the outcome.
            Action<bool, string> finish = (ok, why) =>
            {
                reply.Ok = ok;
                reply.Why = why;
                Note(name + ": " + req.Op + " " + (ok ? "done" : "refused: " + why));
                Reply(sender, req.EscrowId, reply);
            };

            ValheimMMO.Server.EscrowClaim claim;
            string refuse = Check(sender, name, req, item, stat, out claim);
            // On a refusal the escrow is ended with the flag true and the refusal text, and only
            // then does the client get its answer.
            if (refuse != null)
            {
                ValheimMMO.Server.EscrowLedger.End(sender, req.EscrowId, true, refuse);
                finish(false, refuse);
                return;
            }
            // Name, Was and Rarity are taken before Apply changes the item, so they describe the
            // item as it was sent. Apply later overwrites Rarity after delivery.
            reply.Name = ItemCodec.DisplayName(item);
            reply.Was = req.Stat;
            reply.Rarity = (int)LootRoller.GetRarity(item);

            // The basket check passed to Run returns null, because Check has already built the
            // claim. Apply is the work step and finish reports the result.
            ValheimMMO.Server.EscrowPurchase.Run(sender, name, "reforge " + req.Op, claim, req.EscrowId,
                () => null,   // the basket was checked with the item above
                () => Apply(sender, name, req, item, stat, reply),
                finish);
        }

        /// <summary>Says whether the request may go through, without paying a gold or taking an item.</summary>
        internal static string Check(long peer, string name, Request req, ItemDrop.ItemData item, StatType stat, out ValheimMMO.Server.EscrowClaim claim)
        {
            // Checks run in this order: existence, op, GM, item rule, soulbound, baseline, tools,
            // price, then the claim. Any refusal before the claim is built leaves claim null.
            claim = null;
            if (item == null) return "That item doesn't exist here.";
            if (req.Op != "salvage" && req.Op != "reroll" && req.Op != "raise") return "Unknown action.";
            if (ValheimMMO.Server.CharacterServer.IsGmName(name))
                return "GM characters can't salvage or reforge.";

            // The item rules the client saw, checked again here.
            string rule = Reforge.ItemRule(req.Op, item, stat);
            if (rule != null) return rule;

            // Soulbound gear only for its owner.
            bool bound = Binding.IsSoulbound(item);
            if (bound && !Binding.IsBoundTo(item, name)) return "Soulbound to someone else";

            // The character's baseline summary supplies both the held item counts for the tool
            // check and the custom data for the profession check.
            SaveSummary now = CharacterServer.BaselineOf(peer);
            if (now == null) return "Your character isn't ready yet. Try again in a moment.";

            // The character has to hold the tools the work needs.
            // Test mode leaves this out.
            if (!TestNoStation)
            {
                var held = ValheimMMO.Server.DupeWatch.ByPrefab(now);
                // The lookup gives how many of a needed prefab the character holds, or 0 when the
                // prefab is absent or there are no counts.
                string bad = ProfessionTools.ServerProblem(needed => held != null && held.TryGetValue(needed, out int h) ? h : 0,
                    ProfessionTools.ForSalvageOrReforge(item), req.Op == "salvage" ? "salvage this" : "reforge this");
                if (bad != null) return bad;
            }

            // The price is checked again, with the workshop discount where the
            // character stands. Salvaging prices nothing.
            if (req.Op != "salvage")
            {
                // The skill needed for a reroll comes from the price table for the item's rarity,
                // or 0 if that rarity has no entry. A raise uses the single Raise.Skill value.
                int skill = req.Op == "reroll"
                    ? (Reforge.Reroll.TryGetValue(LootRoller.GetRarity(item), out Reforge.Price pr) ? pr.Skill : 0)
                    : Reforge.Raise.Skill;
                string profession = Reforge.NeedProfession(now.Custom, item, skill);
                if (profession != null) return profession;
                // The workshop discount is applied where the character stands. Paying more than
                // the price passes, but less is refused. For example, with a price of 500 and a
                // request Gold of 450, the answer is "The price is …".
                float premium = ValheimMMO.Guilds.GuildHalls.WorkshopDiscountAt(PositionOf(peer), name);
                ReforgeCost price = req.Op == "reroll" ? Reforge.RerollCost(item, premium) : Reforge.RaiseCost(item, premium);
                if (req.Gold < price.Gold)
                    return "The price is " + Economy.Format(price.Gold, false) + ".";
                // Each priced material must have been sent at least in the required count, and
                // extra materials are not refused.
                foreach (KeyValuePair<string, int> it in price.Items)
                {
                    int n;
                    if (!req.Items.TryGetValue(it.Key, out n) || n < it.Value)
                        return "The price includes " + it.Value + " " + Reforge.ItemName(it.Key) + ".";
                }
            }

            string itemKey = ValheimMMO.Server.EscrowItems.Key(item);
            if (itemKey == null) return "That item doesn't exist here.";
            claim = new ValheimMMO.Server.EscrowClaim();
            // Gold is clamped to at least 0 and the item's stack to at least 1. Each material
            // count must be from 1 to 1000 with a non-empty key, or the request is refused as a
            // bad price.
            claim.Gold = Math.Max(0L, req.Gold);
            claim.Add(itemKey, Math.Max(1, item.m_stack));
            foreach (var it in req.Items ?? new Dictionary<string, int>())
            {
                if (it.Value <= 0 || it.Value > 1000 || string.IsNullOrEmpty(it.Key)) return "Bad price.";
                claim.Add(ValheimMMO.Server.EscrowItems.Key(it.Key, 1, null), it.Value);
            }
            return null;
        }

        /// <summary>Whatever the outcome, only after the money is taken.</summary>
        private static string Apply(long peer, string name, Request req, ItemDrop.ItemData item, StatType stat, Done reply)
        {
            // Collects the packed items to deliver. Reroll and raise return the same item object
            // changed in place.
            List<string> give = new List<string>();
            switch (req.Op)
            {
                case "salvage":
                    // The enchantment data comes from the character's custom data, and is null
                    // when no baseline is found.
                    Dictionary<string, string> enchants = CharacterServer.BaselineOf(peer)?.Custom;
                    List<KeyValuePair<string, int>> gave = Reforge.SalvageYield(item, Enchants.DustFrom(enchants, item));
                    // By chance one more of the first yield comes out.
                    if (Reforge.Yields.TryGetValue(LootRoller.GetRarity(item), out System.Collections.Generic.List<Reforge.Amount> yields)
                        && yields.Count > 0 && Enchants.ExtraEssenceChance(enchants) > UnityEngine.Random.value)
                    {
                        // The extra essence adds one to the first yield's prefab if it is already
                        // in the list. Otherwise it is appended with a count of 1.
                        int idx = gave.FindIndex(g => g.Key == yields[0].Item);
                        if (idx >= 0) gave[idx] = new KeyValuePair<string, int>(gave[idx].Key, gave[idx].Value + 1);
                        else gave.Add(new KeyValuePair<string, int>(yields[0].Item, 1));
                    }
                    foreach (KeyValuePair<string, int> g in gave)
                    {
                        // Splits each yield into stacks no larger than the prefab's maximum stack
                        // size, which is taken as at least 1. For example, 25 with a maximum of 10
                        // becomes stacks of 10, 10 and 5. Building stops for a prefab that cannot
                        // be made.
                        int left = g.Value;
                        while (left > 0)
                        {
                            var one = ItemCodec.NewItem(g.Key, 1, 1);
                            if (one == null) break;
                            int n = Mathf.Min(left, Mathf.Max(1, one.m_shared.m_maxStackSize));
                            one.m_stack = n;
                            give.Add(StoredItem.Pack(one));
                            left -= n;
                        }
                        reply.Gave.Add(g.Value + " " + g.Key);
                    }
                    break;
                case "reroll":
                    // ApplyReroll returns the new mark, which is sent back as text in Stat.
                    reply.Stat = Reforge.ApplyReroll(item, stat).ToString();
                    give.Add(StoredItem.Pack(item));
                    break;
                default:
                    // Check lets through only three ops, so this branch handles raise.
                    reply.Stat = Reforge.ApplyRaise(item, Reforge.RaiseCandidates(item)).ToString();
                    give.Add(StoredItem.Pack(item));
                    break;
            }

            // Gives "Salvaged X", "Reforged X" or "Raised X to Rare" as the delivery line.
            string doneLine = (req.Op == "salvage" ? "Salvaged " : req.Op == "reroll" ? "Reforged " : "Raised ") + ItemCodec.DisplayName(item)
                + (req.Op != "salvage" && req.Op != "reroll" ? " to Rare" : "");
            // The result has to pass the same rules the save gets tested with,
            // or the character gets into an unsavable state. Gold and materials
            // cannot break a budget, so salvaging always goes.
            string unsafe1 = req.Op == "salvage" ? null : Reforge.BudgetProblem(item, false);
            if (unsafe1 != null)
                return "The result would not pass the save check (" + unsafe1 + ").";
            // With nothing to deliver, for example a salvage that yields nothing, the step
            // succeeds without a delivery.
            if (give.Count == 0)
            {
                reply.Ok = true;
                return null;
            }
            // Into the delivery journal when it can hold it, by mail otherwise.
            string delivered = DeliveryJournal.CanHold(name)
                ? DeliveryJournal.Give(name, 0L, give, doneLine, "reforge:" + req.Op, "reforge:" + peer + ":" + req.EscrowId, "bags",
                    default(UnityEngine.Vector3), false)
                : null;
            if (string.IsNullOrEmpty(delivered))
            {
                if (DeliveryJournal.CanHold(name))
                    return "The server could not hand it over. Nothing was used.";
                MailServer.Give(name, 0L, give, doneLine, null, "reforge");
            }
            // Rarity is read after the change, so a raise reports the item's new rarity.
            reply.Rarity = (int)LootRoller.GetRarity(item);
            return null;
        }

        #endregion
    }
}
