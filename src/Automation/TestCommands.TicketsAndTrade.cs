/*
 * Test commands dispatch by name: TryHandleTickets and TryHandleTrade each take a command string
 * and JSON arguments, fill result and return true for a command they know, and return false
 * otherwise so the caller can try another handler. Most gold-moving trade cases read the purse
 * before and after the call, so the caller sees what the operation left behind. Helpers resolve
 * inventory items by prefab name or by a test tag stored in custom data, and resolve auctions from
 * what the auction client last received. Requests that go over the wire only start work here;
 * their answers are read later through the clients' state, version and log fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Quests;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.World;
using ValheimMMO.UI;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>Anything a proof has scars for, in one place: the large pure readmodels, and plain
        /// file cracking. The structure is the point — each case reads one thing and says what it saw.</summary>
        private static bool TryHandleTickets(string cmd, JObject args, out object result)
        {
            // The out parameter must be assigned on every path, including the default branch that
            // returns false.
            result = null;
            switch (cmd)
            {
                case "who_text":
                {
                    // A missing "refresh" key casts to a null bool?, so the list is refreshed only
                    // when the flag is explicitly true.
                    if ((bool?)args["refresh"] == true) Social.Who.RefreshNow();
                    result = Social.Who.Text((string)args["filter"] ?? "");
                    return true;
                }
                case "chat_delivered":
                    // Returns the last count entries, 20 by default; Math.Max stops the skip going
                    // negative, e.g. 5 delivered with count 20 skips max(0, -15) = 0 and returns
                    // all 5.
                    result = Social.ChatServer.Delivered.Skip(Math.Max(0, Social.ChatServer.Delivered.Count - ((int?)args["count"] ?? 20))).ToArray();
                    return true;
                case "guard_hold_at":
                    // The point is built with y fixed at 0, so only x and z come from the
                    // arguments; setting is null when HoldCreatures is unset.
                    result = new { held = ValheimMMO.World.GuardServer.HoldsCreatureAt(new UnityEngine.Vector3((float)args["x"], 0f, (float)args["z"])),
                                   setting = ValheimMMO.World.GuardServer.HoldCreatures?.Value.ToString() };
                    return true;
                case "global_in":
                    result = Server.Visit.VisitChat.GlobalIn.ToArray();
                    return true;
                case "repair_smith":
                {
                    // With "open" present, true opens the smith panel and false closes it; without
                    // it the panel is left as it is.
                    if (args["open"] != null) { if ((bool)args["open"]) RepairPanel.OpenSmith(); else RepairPanel.Close(); }
                    // Labels are read only while the panel is open, otherwise an empty array is
                    // returned.
                    result = new { isOpen = RepairPanel.IsOpen,
                        gold = Gold.Get(Me),
                        order = DeathSystem.RepairOrder(DeathSystem.Damaged(Me))
                            .Select(i => new { prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : "", cost = DeathSystem.RepairCost(i) }).ToArray(),
                        labels = RepairPanel.IsOpen ? UiTexts("RepairPanel") : new string[0] };
                    return true;
                }
                case "repair_one_gold":
                {
                    // The prefab name is required; the first damaged item with that drop prefab
                    // name is picked.
                    string prefab = (string)args["prefab"] ?? throw new ArgumentException("prefab");
                    ItemDrop.ItemData item = DeathSystem.Damaged(Me).FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab);
                    long before = Gold.Get(Me);
                    // When no damaged item matches, cost is reported as 0 and RepairOne is still
                    // called with a null item, so its answer covers that case.
                    int cost = item != null ? DeathSystem.RepairCost(item) : 0;
                    string answer = DeathSystem.RepairOne(Me, item);
                    result = new { answer, asked = cost, goldBefore = before, goldAfter = Gold.Get(Me),
                        condition = item != null ? Math.Round(item.m_durability / item.GetMaxDurability(), 3) : -1.0 };
                    return true;
                }
                case "healthmark_check":
                {
                    Player p = Me;
                    float trueMax = p.GetMaxHealth();
                    // Health is filled to the true maximum before the mark is taken, so the mark
                    // starts from a full bar.
                    p.SetHealth(trueMax);
                    HealthMark mark = HealthMark.Of(p);
                    // The cap is 60% of the true maximum but never below 10: a max of 200 caps to
                    // 120, a max of 12 would give 7.2 and is raised to 10.
                    float capped = UnityEngine.Mathf.Max(10f, trueMax * 0.6f);
                    p.SetMaxHealth(capped, false);
                    // Lowering the maximum does not by itself lower current health here, so health
                    // is clamped to the cap explicitly.
                    if (p.GetHealth() > capped) p.SetHealth(capped);
                    // Three Hurt answers are taken in order: after the cap, on the raised mark
                    // with no new damage, and after 5 more damage; each uses the same 0.1
                    // argument.
                    bool firstHit = mark.Hurt(p, 0.1f);
                    HealthMark again = mark.Raised(p);
                    bool noLoop = again.Hurt(p, 0.1f);
                    p.SetHealth(p.GetHealth() - 5f);
                    bool laterHit = again.Hurt(p, 0.1f);
                    // The true maximum and full health are put back so the player leaves the check
                    // as it entered.
                    p.SetMaxHealth(trueMax, false); p.SetHealth(trueMax);
                    result = new { trueMax = Math.Round(trueMax, 1), cappedTo = Math.Round(capped, 1), firstHit, noLoop, laterHit };
                    return true;
                }
                case "trail_check":
                {
                    // Needs a live world generator to look up the biome at each trail stop.
                    WorldGenerator gen = WorldGenerator.instance ?? throw new InvalidOperationException("no world");
                    // An absent quest argument leaves only null, which matches every quest.
                    string only = (string)args["quest"];
                    var report = new List<object>();
                    foreach (var q in QuestManager.Db.quests.Where(q => only == null || q.id == only))
                        for (int i = 0; i < q.objectives.Count; i++)
                        {
                            // Only "track" objectives are examined; the loop index is kept so each
                            // entry names its objective position.
                            if (q.objectives[i].type != "track") continue;
                            var marks = QuestRoutes.Trail(q, i);
                            // A null trail still yields an entry with isTrail false, so every
                            // track objective appears in the report.
                            report.Add(marks == null ? (object)new { quest = q.id, index = i, isTrail = false }
                                : new { quest = q.id, index = i, isTrail = true, biome = q.objectives[i].biome,
                                        trail = marks.Select((m, j) => {
                                                  Heightmap.Biome b = gen.GetBiome(m);
                                                  // Stops are numbered from 0 with rounded x and z;
                                                  // pinned is true exactly when the generator puts
                                                  // that stop in the Mistlands.
                                                  return (object)new { stop = j, x = Math.Round(m.x), z = Math.Round(m.z), biome = b.ToString(), pinned = b == Heightmap.Biome.Mistlands };
                                              }).ToArray() });
                        }
                    result = report;
                    return true;
                }
                case "dead_object_make":
                {
                    // Harmony's Traverse reads ZNetScene's private m_instances dictionary, which
                    // maps each ZDO to its loaded view.
                    var instances = Traverse.Create(ZNetScene.instance).Field("m_instances").GetValue<Dictionary<ZDO, ZNetView>>();
                    string part = (string)args["prefab"];
                    // This picks the loaded view closest to the player, other than the player itself,
                    // whose name contains the prefab argument when one is given.
                    ZNetView nearest = instances.Values.Where(v => v != null && v.gameObject != Me.gameObject && (part == null || v.gameObject.name.Contains(part))).OrderBy(v => UnityEngine.Vector3.Distance(v.transform.position, Me.transform.position)).FirstOrDefault();
                    // Throws when no view other than the player's matches, so nothing is
                    // destroyed.
                    if (nearest == null) throw new InvalidOperationException("nothing loaded to destroy");
                    // The name is captured first because the game object is gone after the next
                    // line.
                    string prefab = nearest.gameObject.name;
                    // DestroyImmediate destroys the object within this call rather than at the end
                    // of the frame.
                    UnityEngine.Object.DestroyImmediate(nearest.gameObject);
                    result = new { prefab, layer = HeightLayers.DeadDropped };
                    return true;
                }
                case "dead_object_state":
                {
                    var instances = Traverse.Create(ZNetScene.instance).Field("m_instances").GetValue<Dictionary<ZDO, ZNetView>>();
                    // The comparison uses Unity's overloaded equality, so destroyed views count
                    // here alongside true null entries.
                    int dead = instances.Values.Count(v => v == null);
                    result = new { dead, keys = instances.Count, layer = HeightLayers.DeadDropped };
                    return true;
                }
                case "upgrade_reqs":
                {
                    InventoryGui ig = InventoryGui.instance ?? throw new InvalidOperationException("no inventory");
                    // The item comes from the upgrade selection in the open inventory GUI; each
                    // missing piece throws with its own message.
                    ItemDrop.ItemData item = Loot.Reforge.SelectedUpgradeItem(ig) ?? throw new InvalidOperationException("no upgrade selected");
                    Recipe recipe = ObjectDB.instance.GetRecipe(item) ?? throw new InvalidOperationException("no recipe");
                    // Requirements are asked for the next quality level, e.g. an item at quality 2
                    // is checked against level 3.
                    int q = item.m_quality + 1;
                    result = new { quality = item.m_quality,
                        station = recipe.GetRequiredStationLevel(q),
                        reqs = recipe.m_resources.Where(r => r.m_resItem != null && r.GetAmount(q) > 0)
                                    .Select(r => new { item = r.m_resItem.gameObject.name, need = r.GetAmount(q) })
                                    .ToArray(),
                        have = Me.HaveRequirements(recipe, false, q) };
                    return true;
                }
                // Unknown commands fall through with result still null so another handler can take
                // them.
                default: return false;
            }
        }

        /// <summary>The non-empty texts under a named UI object, at most 60 — how a proof reads a panel.</summary>
        private static string[] UiTexts(string root)
        {
            // GameObject.Find returns only an active object, and inactive child texts are skipped
            // too.
            var go = UnityEngine.GameObject.Find(root);
            // Empty strings are filtered out before the 60-item cap, so up to 60 non-empty texts
            // come back.
            return go == null ? new string[0]
                : go.GetComponentsInChildren<UnityEngine.UI.Text>(false).Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)).Take(60).ToArray();
        }

        private static bool TryHandleTrade(string cmd, JObject args, out object result)
        {
            // Assigned first so the final return false leaves a defined result.
            result = null;
            switch (cmd)
            {
                case "mail_send":     result = MailSend(args); return true;
                case "mail_inbox":
                    // The refresh only sends an "inbox" request; the fields read next are what the
                    // client holds at this moment, and version lets a caller tell when an answer
                    // has landed.
                    if ((bool?)args["refresh"] == true) MailClient.Request("inbox");
                    result = new { state = MailClient.State, unread = MailClient.Unread, version = MailClient.Version,
                                   gold = Gold.Get(Me), log = Tail(MailClient.Log, args) };
                    return true;
                case "mail_take":
                {
                    // What TAKE does, read back afterwards: the purse before and after. A take that fails
                    // or comes to nothing is a result like any other.
                    long before = Gold.Get(Me);
                    // The purse is read before the lookup, and an id not in the last inbox view
                    // throws; index defaults to -1 when absent.
                    Mail mail = MailClient.Find((long)args["id"]) ?? throw new ArgumentException("no such mail in the last inbox view");
                    result = new { take = MailClient.Take(mail, (int?)args["index"] ?? -1), goldBefore = before, goldAfter = Gold.Get(Me) };
                    return true;
                }
                case "mail_return":
                    // sent only says the return request was issued; the server's answer comes back
                    // through the inbox state.
                    MailClient.Return(MailClient.Find((long)args["id"]) ?? throw new ArgumentException("no such mail"));
                    result = new { sent = true };
                    return true;
                case "mail_delete":
                    MailClient.Delete(MailClient.Find((long)args["id"]) ?? throw new ArgumentException("no such mail"));
                    result = new { sent = true };
                    return true;
                case "mail_server":
                {
                    // Expiry runs only when "expire" is given and returns how many it expired;
                    // otherwise 0 is reported.
                    int expired = args["expire"] != null ? MailServer.ForceExpire((long)args["expire"]) : 0;
                    result = new { active = MailServer.Active, expired,
                        boxes = MailServer.Store?.Characters, mails = MailServer.Store?.Mails.Where(m => m.To == (string)args["to"]).ToArray() };
                    return true;
                }
                case "ah_list":
                {
                    long before = Gold.Get(Me);     // what the FEE actually left the purse with — the number the proof reads back
                    // Defaults: starting bid 1, buyout 0 and 24 hours when the arguments are
                    // missing.
                    long bid = (long?)args["startBid"] ?? 1;
                    long buy = (long?)args["buyout"] ?? 0;
                    int hours = (int?)args["hours"] ?? 24;
                    ItemDrop.ItemData item = FindTradable((string)args["item"]);
                    // The deposit is computed before listing so it can be set against the purse
                    // change that List causes.
                    long deposit = AuctionClient.DepositOf(item, hours);
                    string answer = AuctionClient.List(item, bid, buy, hours);
                    result = new { answer, deposit,
                                   depositBaseline = item != null ? StoredItem.VendorValueOf(StoredItem.Pack(item)) : 0L,
                                   cut = AuctionServer.CutPercent,
                                   goldBefore = before, goldAfter = Gold.Get(Me) };
                    return true;
                }
                case "ah_search":
                    // Takes effect when the RESULTS ANSWER arrives, which is across the wire — a proof
                    // that wants them waits on Version, like the inbox wait.
                    AuctionClient.Search(new AuctionQuery { Text = (string)args["text"] ?? "", Type = (string)args["type"] ?? "",
                                                            Rarity = (int?)args["rarity"] ?? -1, Tier = (int?)args["tier"] ?? -1,
                                                            MinLevel = (int?)args["minLevel"] ?? 0, MaxLevel = (int?)args["maxLevel"] ?? 0,
                                                            Page = (int?)args["page"] ?? 0 });
                    // Only confirms the search was sent; results arrive later.
                    result = new { started = true };
                    return true;
                case "ah_bid":
                {
                    long beforeBid = Gold.Get(Me);
                    // SeenAuction throws for an id the client has not seen; a missing amount bids
                    // 0.
                    string answer = AuctionClient.Bid(SeenAuction((long)args["id"]), (long?)args["amount"] ?? 0);
                    result = new { answer, goldBefore = beforeBid, goldAfter = Gold.Get(Me) };
                    return true;
                }
                case "ah_buyout":
                {
                    long beforeBy = Gold.Get(Me);
                    string answer = AuctionClient.Buyout(SeenAuction((long)args["id"]));
                    result = new { answer, goldBefore = beforeBy, goldAfter = Gold.Get(Me) };
                    return true;
                }
                case "ah_cancel":
                    // Like the mail return, sent only confirms the cancel went out.
                    AuctionClient.Cancel(SeenAuction((long)args["id"]));
                    result = new { sent = true };
                    return true;
                case "ah_state":
                    // A refresh asks for the player's own listings and bids; the state returned is
                    // what the client holds now.
                    if ((bool?)args["refresh"] == true) AuctionClient.Request("mine");
                    result = new { results = AuctionClient.Results, mine = AuctionClient.Mine, version = AuctionClient.Version,
                                   gold = Gold.Get(Me), log = Tail(AuctionClient.Log, args) };
                    return true;
                case "ah_server":
                {
                    int expired = args["expire"] != null ? AuctionServer.ForceExpire((long)args["expire"]) : 0;
                    // When "bidAs" is given, "id" and "amount" must be present too, since both are
                    // cast to non-nullable longs.
                    string bidAnswer = args["bidAs"] != null ? AuctionServer.BidAs((string)args["bidAs"], (long)args["id"], (long)args["amount"]) : null;
                    result = new { active = AuctionServer.Active, expired, bidAsAnswer = bidAnswer,
                                   auctions = AuctionServer.Store?.Auctions.ToArray() };
                    return true;
                }
                case "lfg_say":
                {
                    string text = (string)args["text"];
                    // A missing or empty text sends nothing, and sent reports false.
                    if (!string.IsNullOrEmpty(text)) LfgChannel.Say(text);
                    result = new { sent = !string.IsNullOrEmpty(text), log = Tail(LfgChannel.Log, args) };
                    return true;
                }
                case "trade_item":    result = TradeItem(args); return true;
                // The assignment sets result, and the trailing || true makes the case report
                // handled whatever RawEscrow returns.
                case "mail_raw":      return (result = RawEscrow(args, (op, a) => MailClient.Request(op, a))) != null || true;
                case "auction_raw":   return (result = RawEscrow(args, (op, a) => AuctionClient.Request(op, a))) != null || true;
                case "escrow_client":
                    if (args["pauseSaves"] != null)
                        CharacterClient.TestPauseUntil = UnityEngine.Time.time + (float)args["pauseSaves"];
                    result = new { open = EscrowClient.OpenCount, paused = UnityEngine.Time.time < CharacterClient.TestPauseUntil,
                                log = EscrowClient.TestLog((int?)args["count"] ?? 20) };
                    return true;
                case "escrow_server":
                {
                    // Expiry of all escrows runs only when "expire" is explicitly true; otherwise
                    // 0 is reported.
                    int expired = (bool?)args["expire"] == true ? EscrowLedger.TestExpireAll() : 0;
                    result = new { expired, state = EscrowLedger.TestState() };
                    return true;
                }
            }
            // Reached only by commands no case matched.
            return false;
        }

        private static object RawEscrow(JObject args, System.Action<string, JObject> send)
        {
            // op is required; the nested "args" object is sent as the request body when it is a
            // JSON object.
            string op = (string)args["op"] ?? throw new ArgumentException("op missing");
            var inner = args["args"] as JObject ?? new JObject();      // NEVER share a default object
            long id = 0;
            // With tracking, an escrow is recorded first and its id is written into the request;
            // untracked sends report escrowId 0.
            if ((bool?)args["track"] == true)
            {
                id = EscrowClient.Record(0, null);
                inner["EscrowId"] = id;                                // the HELD id the client works with
            }
            // The send delegate picks the client, mail or auction, so one helper serves both raw
            // commands.
            send(op, inner);
            return new { op, escrowId = id };
        }

        /// <summary>
        /// Last count lines, 20 by default: a log of 50 skips 30 and returns the final 20, while a
        /// shorter log comes back whole.
        /// </summary>
        private static string[] Tail(List<string> log, JObject args)
            => log.Skip(Math.Max(0, log.Count - ((int?)args["count"] ?? 20))).ToArray();

        /// <summary>The auction a bid or a take refers to, from what the last search returned — the
        /// same route a person takes, fields and all, never a rebuilt record.</summary>
        private static AuctionView SeenAuction(long id)
            => (AuctionClient.Results?.Results ?? new AuctionView[0])
                   .Concat(AuctionClient.Mine?.Selling ?? new AuctionView[0])
                   .Concat(AuctionClient.Mine?.Bids ?? new AuctionView[0])
                   .FirstOrDefault(a => a.Id == id)
               ?? throw new ArgumentException($"auction {id} is not in the last search or own listings");

        /// <summary>The tradable item the name or the tag:&lt;id&gt; mark names, in the inventory.</summary>
        private static ItemDrop.ItemData FindTradable(string spec)
        {
            // An empty spec throws before the inventory is searched.
            if (string.IsNullOrEmpty(spec)) throw new ArgumentException("item: prefab or tag:<id>");
            var inv = Me.GetInventory().GetAllItems();
            // "tag:" specs match the text after those four characters against the TestTag entry,
            // without a trade check; name specs match case-insensitively, preferring an item
            // TradeRules allows and falling back to any item with that name.
            ItemDrop.ItemData item = spec.StartsWith("tag:")
                ? inv.FirstOrDefault(i => i.m_customData.TryGetValue(TestTag, out string t) && t == spec.Substring(4))
                : inv.FirstOrDefault(i => i.m_dropPrefab != null && string.Equals(i.m_dropPrefab.name, spec, StringComparison.OrdinalIgnoreCase) && TradeRules.CanTrade(i))
                  ?? inv.FirstOrDefault(i => i.m_dropPrefab != null && string.Equals(i.m_dropPrefab.name, spec, StringComparison.OrdinalIgnoreCase));
            // Throws when nothing matches, so callers never get a null item back.
            return item ?? throw new ArgumentException($"'{spec}' is not in the inventory");
        }

        /// <summary>PROOF SUPPLY — a mail out, by the same route a person takes, with the purse before
        /// and after. Items named by prefab or marked by tag:&lt;id&gt;, drawn from the inventory.</summary>
        private static object MailSend(JObject args)
        {
            long before = Gold.Get(Me);
            // Every item is resolved before sending, so an unknown spec throws and no mail goes
            // out.
            List<ItemDrop.ItemData> items = ((args["items"] as JArray) ?? new JArray()).Select(t => FindTradable((string)t)).ToList();
            // subject and body default to empty strings and gold and cod to 0; "to" is passed
            // through as given.
            string answer = MailClient.Send((string)args["to"], (string)args["subject"] ?? "", (string)args["body"] ?? "",
                                            (long?)args["gold"] ?? 0, (long?)args["cod"] ?? 0, items);
            return new { answer, goldBefore = before, goldAfter = Gold.Get(Me) };
        }

        /// <summary>PROOF SUPPLY — `make` puts a tagged piece of gear into the inventory, `fake` packs one
        /// in memory only, `pack` packs an inventory item; any other op lists the items a spec names,
        /// and `remove` also takes the unequipped ones out of the inventory.</summary>
        private static object TradeItem(JObject args)
        {
            // A missing op means "make".
            string op = (string)args["op"] ?? "make";
            Inventory inv = Me.GetInventory();
            if (op == "make")
            {
                // Rarity parses case-insensitively with Rare as the default; an unknown name
                // throws from Enum.Parse.
                var rarity = (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Rare", true);
                ItemDrop.ItemData made = LootRoller.CreateGear((int?)args["tier"] ?? 1, rarity, ItemRole.Any)
                                         ?? throw new InvalidOperationException("no gear for that tier");
                // The tag is the first 10 hex digits of a new GUID in "N" format, which has no
                // hyphens, and the caller later finds the item by it.
                string tag = Guid.NewGuid().ToString("N").Substring(0, 10);
                made.m_customData[TestTag] = tag;
                // A bound item records the current player's name under the BoundTo key.
                if ((bool?)args["bound"] == true)
                    made.m_customData["ValheimMMO.BoundTo"] = Me.GetPlayerName();
                // added is returned as AddItem reports it, beside the tag and custom data.
                bool added = inv.AddItem(made);
                return new { added, tag, prefab = made.m_dropPrefab ? made.m_dropPrefab.name : null,
                             name = ItemCodec.DisplayName(made), customData = made.m_customData };
            }
            if (op == "fake")
            {
                // Built in memory, never added to the inventory.
                var rarity = (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Epic", true);
                // Defaults here are tier 2 and Epic, unlike make's tier 1 and Rare.
                ItemDrop.ItemData made = LootRoller.CreateGear((int?)args["tier"] ?? 2, rarity, ItemRole.Any)
                                         ?? throw new InvalidOperationException("no gear for that tier");
                made.m_customData[TestTag] = Guid.NewGuid().ToString("N").Substring(0, 10);
                return new { pack = StoredItem.Pack(made), tag = made.m_customData[TestTag],
                             prefab = made.m_dropPrefab ? made.m_dropPrefab.name : null };
            }
            if (op == "pack")
                return new { pack = StoredItem.Pack(FindTradable((string)args["item"])) };
            // Any other op only lists matches unless it is "remove"; a missing spec becomes empty.
            string spec = (string)args["item"] ?? "";
            // "tag:" matches one tag, "tagged" matches any item carrying TestTag, and anything
            // else is a case-insensitive prefab name.
            bool Want(ItemDrop.ItemData i) => spec.StartsWith("tag:")
                ? i.m_customData.TryGetValue(TestTag, out string t) && t == spec.Substring(4)
                : spec == "tagged" ? i.m_customData.ContainsKey(TestTag)
                : i.m_dropPrefab != null && string.Equals(i.m_dropPrefab.name, spec, StringComparison.OrdinalIgnoreCase);
            List<ItemDrop.ItemData> found = inv.GetAllItems().Where(Want).ToList();
            // The description is built before removal, so a remove still lists every item it
            // matched, equipped ones included.
            var described = found.Select(i => new { prefab = i.m_dropPrefab ? i.m_dropPrefab.name : null, i.m_stack, i.m_quality, i.m_customData }).ToArray();
            // found is a separate list, so removing from the inventory does not disturb this loop;
            // equipped items are left in place.
            if (op == "remove") foreach (var i in found.Where(i => !i.m_equipped)) inv.RemoveItem(i);
            return new { items = described };
        }
    }
}
