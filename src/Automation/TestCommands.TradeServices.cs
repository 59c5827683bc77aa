/*
 * Runs trade-service test commands: each case reads its arguments from a JSON object, acts on the
 * local player Me through the crafting, gem, inventory, trade-client and socket-punch code, and
 * puts an anonymous object in result. The method returns true for a command it handles and false
 * otherwise, so a caller can try other handlers in turn. Items are found by their test tag,
 * through Tagged or by matching custom data. The propose and reagents cases build their request
 * with SvcRequest against the item the partner shows. Some cases change shared static state, such
 * as TradeServices.TestNoStation and the client's pending trade, and that state carries over to
 * later commands.
 */
using System;
using System.Linq;
using ValheimMMO.Loot;
using ValheimMMO.Professions;
using Jotunn.Managers;
using ValheimMMO.Social;
using Jotunn.Extensions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimMMO.Automation {
    public static partial class TestCommands
    {
        // Item services: load profiles, an item through the same paths a client
        // uses, and the request assembled and planned exactly the way the mailbox
        // step will see it.

        static bool TryHandleTradeServices(string cmd, JObject args, out object result) {
            // Assigned first so the out parameter is set on the false path for unknown commands.
            result = null;
            switch (cmd) {
                // Give a player a clean look at a profession.
                case "tsvc_setup": {
                    // A missing profession falls back to "Enchanting" before it is canonicalised.
                    string prof = Crafting.Canonical((string)args["profession"] ?? "Enchanting");
                    Crafting.GrantForTests(Me, prof, (float?)args["skill"]);
                    // The spec is only touched when the key is present: an empty string clears it
                    // to null, and any other value sets it.
                    if (args["spec"] != null) Specializations.SetForTests(Me, prof, string.IsNullOrEmpty((string)args["spec"]) ? null : (string)args["spec"]);
                    // TestNoStation is static, so it stays as set for every later command until
                    // another setup call changes it.
                    if (args["noStation"] != null) TradeServices.TestNoStation = (bool)args["noStation"];
                    result = new { prof, knows = Crafting.Knows(Me, prof), skill = Crafting.Skill(Me, prof), spec = Specializations.Current(Me, prof) };
                    return true;
                }

                // Create and add an item; return what inspecting it yields.
                case "tsvc_item": {
                    ItemDrop.ItemData item = MakeServiceItem(args);
                    // A refused add is reported as ok false instead of throwing, and the item is
                    // still inspected.
                    bool ok = Me.GetInventory().AddItem(item);
                    result = new { ok, view = SvcInspect(item) };
                    return true;
                }

                case "tsvc_give": {
                    string prefab = (string)args["prefab"] ?? throw new ArgumentException("prefab");
                    // n defaults to 1, and have counts what actually went in.
                    int want = (int?)args["n"] ?? 1, have = 0;
                    var gem = Gems.Find(prefab);
                    // Gems go through one Give call, and have is set to the full count without
                    // checking what Give did.
                    if (gem != null) { Gems.Give(Me, gem, want, false, "Gem find"); have = want; }
                    else while (have < want) {
                        ItemDrop.ItemData it = ItemCodec.NewItem(prefab, 1) ?? throw new ArgumentException("no prefab " + prefab);
                        // Each stack is capped at the prefab's max stack size, with a minimum of
                        // 1. For example, want 25 with a max of 10 adds 10, 10, then 5.
                        int put = Mathf.Min(want - have, Mathf.Max(1, it.m_shared.m_maxStackSize));
                        it.m_stack = put;
                        // When the inventory refuses a stack, the loop stops, so have counts only
                        // the stacks that were added.
                        if (!Me.GetInventory().AddItem(it)) break;
                        have += put;
                    }
                    // count is the inventory total for the prefab, so it also includes anything
                    // the player held before.
                    result = new { have, count = Reforge.CountOf(Me, prefab) };
                    return true;
                }

                case "tsvc_count": {
                    var prefabs = args["prefabs"] as JArray ?? new JArray();
                    // A missing prefabs array gives an empty dictionary, and a repeated name makes
                    // ToDictionary throw.
                    result = new { reagents = prefabs.Select(x => (string)x).ToDictionary(x => x, x => Reforge.CountOf(Me, x)), gold = Currency.Gold.Get(Me), empty = Me.GetInventory().GetEmptySlots() };
                    return true;
                }

                case "tsvc_remove": {
                    string prefab = (string)args["prefab"];
                    // ToList takes a snapshot, so removing items does not change the collection
                    // being enumerated.
                    foreach (ItemDrop.ItemData i in Me.GetInventory().GetAllItems().Where(i => i.Owns(prefab)).ToList()) Me.GetInventory().RemoveItem(i);
                    result = new { left = Reforge.CountOf(Me, prefab) };
                    return true;
                }

                // The inspect the row and the dialogues use byte for byte.
                case "tsvc_inspect": {
                    // Matches "tag:" plus the stored tag value against the item argument. total
                    // counts every match, so a duplicated tag shows up.
                    ItemDrop.ItemData item = Me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_customData.TryGetValue(TestTag, out string t) && "tag:" + t == (string)args["item"]);
                    result = new { found = item != null, view = item != null ? SvcInspect(item) : null, total = Me.GetInventory().GetAllItems().Count(i => i.m_customData.TryGetValue(TestTag, out string t) && "tag:" + t == (string)args["item"]) };
                    return true;
                }

                // Put an item in the service slot through the real slot rule.
                case "tsvc_service_slot": {
                    // clear defaults to false; otherwise the tagged item goes through SetService
                    // and its error text is returned.
                    if ((bool?)args["clear"] ?? false) { TradeClient.ClearService(); result = new { error = (string)null }; }
                    else result = new { error = TradeClient.SetService(Tagged((string)args["item"])) };
                    return true;
                }

                // Propose exactly as the mailbox button will, in two steps: the
                // request goes out, the server plans against the item it sees.
                case "tsvc_propose": {
                    TradeServices.Request req = SvcRequest(args, TradeServices.PartnerItem());
                    // The raw path sends the routed RPC directly, skipping ClientPlan and
                    // ProposeService. rev is 0 when there is no view.
                    if ((bool?)args["raw"] ?? false) {
                        ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_TradeReq", new object[] { "service", JObject.FromObject(new { kind = req.Kind, stat = req.Stat, gem = req.GemId, punch = req.PunchId, slot = req.Slot, rev = TradeClient.View?.Rev ?? 0 }).ToString() });
                        result = new { error = (string)null, raw = true };
                    }
                    else {
                        // ClientPlan is used here only for its error and preview; the proposal
                        // itself goes through ProposeService on the next line.
                        string err = TradeServices.ClientPlan(req, out PendingService preview);
                        result = new { error = TradeClient.ProposeService(req), planned = err, preview = preview?.Preview };
                    }
                    return true;
                }

                // Plan for an arbitrary item on the partner side, and give the
                // reagents over, so a cost can be walked exactly and then paid by
                // hand through the UI.
                case "tsvc_reagents": {
                    // Throws when the partner shows no item, because both the request and the plan
                    // need one.
                    ItemDrop.ItemData items = TradeServices.PartnerItem() ?? throw new InvalidOperationException("the partner shows no item");
                    TradeServices.Request req = SvcRequest(args, items);
                    // The arguments after the custom data are fixed values here, a function that
                    // answers 999 for any input and long.MaxValue / 4, not figures taken from the
                    // player.
                    string err = TradeServices.Plan(req, items, TradeClient.View.Partner, Me.GetPlayerName(), Me.m_customData, _ => 999, long.MaxValue / 4, out PendingService pending);
                    // Reagents are handed over only when a plan came back and give is true.
                    if (pending != null && ((bool?)args["give"] ?? false)) {
                        foreach (ServiceReagent rg in pending.Reagents) {
                            var gem = Loot.Gems.Find(rg.Prefab);
                            // Gems go through Give. Other reagents are added as one stack of the
                            // full count, and a prefab that yields no item is skipped.
                            if (gem != null) Loot.Gems.Give(Me, gem, rg.Count, false, "Gem find");
                            else { ItemDrop.ItemData it = Loot.ItemCodec.NewItem(rg.Prefab, 1); if (it != null) { it.m_stack = rg.Count; Me.GetInventory().AddItem(it); } }
                        }
                    }
                    // gold reads 0 and need reads null when planning produced nothing.
                    result = new { err, req.Kind, req.Stat, req.GemId, req.PunchId, req.Slot, need = pending?.Reagents, gold = pending?.Gold ?? 0, preview = pending?.Preview };
                    return true;
                }

                case "tsvc_clear":
                    // Drops the client's pending service so the next case starts without one.
                    TradeClient.ClearPending();
                    result = new { ok = true };
                    return true;

                case "tsvc_log_clear":
                    // Empties the client log so later log reads show only new entries.
                    TradeClient.Log.Clear();
                    result = new { ok = true };
                    return true;

                case "tsvc_pending": {
                    // A snapshot of the client's trade state. rev is null when there is no view.
                    result = new {
                        pending = TradeClient.Pending, imCrafter = TradeClient.IAmCrafter,
                        imOwner = TradeClient.IAmOwner, rev = TradeClient.View?.Rev,
                        locked = TradeClient.LockLeft,
                    };
                    return true;
                }

                // Try every way an item moves, and see what each one is told.
                case "tsvc_try_move": {
                    ItemDrop.ItemData item = Tagged((string)args["item"]);
                    // Equip and then drop are tried on the same item. still and state show which
                    // attempt took effect.
                    bool eq = Me.EquipItem(item);
                    bool drop = Me.DropItem(Me.GetInventory(), item, 1);
                    result = new { equipped = eq, dropped = drop, still = Me.GetInventory().ContainsItem(item), state = item.m_equipped, svc = TradeClient.IsServiceItem(item) };
                    return true;
                }

                // The destructive one: run a punch for real on an item the test
                // player owns.
                case "tsvc_punch_own": {
                    ItemDrop.ItemData item = Tagged((string)args["item"]);
                    // A punch named in the arguments wins; otherwise the first one that fits this
                    // item in the bags is used.
                    var punch = SocketPunch.Find((string)args["punch"]) ?? SocketPunch.FittingInBags(Me, item).FirstOrDefault();
                    // CanPunch is only reported: DoPunch below runs whatever it says.
                    string can = punch != null ? SocketPunch.CanPunch(Me, item, punch, false) : "no punch";
                    string did = punch != null ? SocketPunch.DoPunch(Me, item, punch, false) : "no punch";
                    result = new { did, can, punch = punch?.Prefab, after = SvcInspect(item) };
                    return true;
                }

                case "tsvc_craft_punch": {
                    var punch = SocketPunch.Find((string)args["punch"]) ?? throw new ArgumentException("no such punch");
                    // had and after bracket the craft, so their difference shows how many punches
                    // it produced.
                    int had = Reforge.CountOf(Me, punch.Prefab);
                    string did = SocketPunch.DoCraft(Me, punch, false);
                    result = new { did, had, after = Reforge.CountOf(Me, punch.Prefab), recipes = Specializations.RecipesOf(SocketPunch.Spec).Select(x => x.prefab).ToArray() };
                    return true;
                }

                case "tsvc_data":
                    // lockShownSeconds and lockSeconds are literals in this result, not values
                    // read from the lock code. prefabExists is false while ObjectDB is not loaded.
                    result = new {
                        spec = SocketPunch.Spec, maxAdded = SocketPunch.MaxAdded,
                        kinds = SocketPunch.Kinds.Select(k => new { k.Id, k.Name, slot = k.Slot.ToString() }).ToArray(),
                        punches = SocketPunch.Items.Select(i => new { i.Prefab, i.Name, i.Tier.Tier, i.Tier.Skill, need = i.Cost.Text(), prefabExists = ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(i.Prefab) != null }).ToArray(),
                        problems = SocketPunch.Problems().ToArray(),
                        recipes = Specializations.RecipesOf(SocketPunch.Spec).Count,
                        lockShownSeconds = 1.5f,
                        lockSeconds = 10f,
                        customerOrder = TradeLocks.Order(new[] { "Zed", "alma", "Bert" }),
                    };
                    return true;

                case "tsvc_logic":
                    // The result comes entirely from TradeServiceLogic.
                    result = TradeServiceLogic();
                    return true;
            }
            // Any command not matched above falls through to here.
            return false;
        }
    }
}
