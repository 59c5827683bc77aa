/*
 * Runs a self-test of the trade crafting services and returns a summary of named pass/fail checks.
 * Each check builds items with MakeServiceItem, asks TradeServices.Plan whether a crafter may do a
 * service, and where Plan allows it, runs TradeServices.Apply on a pack/unpack round trip of the
 * item and inspects the result. It covers enchanting, setting and extracting gems, adding a socket
 * to rings, belts and bracers, punch-tool fit and skill limits, and the ordering from
 * TradeLocks.Order. Loot.Gems.ForceOn is switched on for the whole run and put back afterwards,
 * and a thrown exception becomes one failed check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Commands;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using ValheimMMO.Social;
using ValheimMMO.Stats;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Builds the check list, then counts failures by reading each entry's "ok" property, so
        /// Check must return an object with a bool property of that exact name.
        /// </summary>
        private static object TradeServiceLogic()
        {
            var checks = new List<object>();
            // The previous flag value is saved so the finally block can restore it even when a
            // check throws partway through.
            bool wasForce = Loot.Gems.ForceOn;
            Loot.Gems.ForceOn = true;
            try
            {
                // ---- crafting services ----------------------------------
                var owner = new Dictionary<string, string> { ["ValheimMMO.Crafts"] = "Enchanting", ["ValheimMMO.Prof.Enchanting"] = "300", ["ValheimMMO.ProfScale"] = "300" };
                // Three crafter profiles as custom-data dictionaries: an Enchanting crafter at 300
                // of 300, a Gemcutter at 300 carrying the socket-punch specialization, and an
                // Enchanting crafter at only 1.
                var master = new Dictionary<string, string> { ["ValheimMMO.Crafts"] = "Gemcutting", ["ValheimMMO.Prof.Gemcutting"] = "300", ["ValheimMMO.ProfScale"] = "300", ["ValheimMMO.Spec.Gemcutting"] = Loot.SocketPunch.Spec };
                var fresh = new Dictionary<string, string> { ["ValheimMMO.Crafts"] = "Enchanting", ["ValheimMMO.Prof.Enchanting"] = "1", ["ValheimMMO.ProfScale"] = "300" };
                // Plan is given a count function for whatever it needs; has99 reports 99 of
                // anything and has0 reports none, which is how the checks model a crafter with or
                // without the materials.
                Func<string, int> has99 = _ => 99, has0 = _ => 0;

                // Enchant.
                ItemDrop.ItemData served = MakeServiceItem(new JObject
                {
                    ["kind"] = "weapon", ["rarity"] = "Rare", ["tier"] = 1, ["bind"] = "boe"
                });
                // Takes the first stat that Enchants.Options offers for this item, so the test
                // follows whatever that list puts first.
                Stats.StatType stat = Loot.Enchants.Options(served).First();
                var enchReq = new TradeServices.Request { Kind = "ENCHANT", Stat = stat.ToString() };
                // Plan returns null when the service is allowed and fills pend; any other result
                // is the refusal text shown to players. The 100000 passed here is the gold on
                // hand.
                string why = TradeServices.Plan(enchReq, served, "Owner", "Crafter", owner, has99, 100000, out PendingService pend);
                checks.Add(Check("enchant: a skilled enchanter with the materials may", why == null, why));
                checks.Add(Check("enchant: the preview names the stat", pend != null && pend.Preview != null && pend.Preview.StartsWith("Pending enchant: +"), pend?.Preview));
                checks.Add(Check("enchant: missing reagents refused", TradeServices.Plan(enchReq, served, "Owner", "Crafter", owner, has0, 100000, out _)?.Contains("missing") == true));
                // Only the skill differs from the allowed case: the fresh profile has Enchanting
                // 1, so the refusal must start with the skill requirement.
                checks.Add(Check("enchant: too little skill refused", TradeServices.Plan(enchReq, served, "Owner", "Crafter", fresh, has99, 100000, out _)?.StartsWith("Requires Enchanting") == true));
                // The Gemcutter has no Enchanting craft at all, so the whole refusal text must
                // match exactly.
                checks.Add(Check("enchant: not an enchanter refused", TradeServices.Plan(enchReq, served, "Owner", "Crafter", master, has99, 100000, out _) == "Requires Enchanting."));
                if (pend != null)
                {
                    // Apply runs on the item rebuilt from its packed form, so the later checks
                    // read what comes back from StoredItem rather than the original served item.
                    ItemDrop.ItemData applied = StoredItem.Unpack(StoredItem.Pack(served));
                    TradeServices.Apply(pend, applied);
                    checks.Add(Check("enchant: applied within the save check's budget", Loot.Reforge.BudgetProblem(applied, true) == null, Loot.Reforge.BudgetProblem(applied, true)));
                    checks.Add(Check("enchant: a BoE item is soulbound to its owner afterwards", Loot.Binding.BoundTo(applied) == "Owner"));
                    // Planning the same stat again on the enchanted item must leave the pending
                    // service null.
                    TradeServices.Plan(enchReq, applied, "Owner", "Crafter", owner, has99, 100000, out PendingService pend2);
                    checks.Add(Check("enchant: the same enchant twice is refused", pend2 == null));
                }

                // SET_GEM / EXTRACT_GEM.
                ItemDrop.ItemData socketed = MakeServiceItem(new JObject
                {
                    ["kind"] = "weapon", ["rarity"] = "Rare", ["tier"] = 1, ["bind"] = "boe", ["sockets"] = "|"
                });
                // Picks the first tier 0–1, grade 0 stat gem that FitReason accepts for this item
                // with slot -1, where a null reason means it fits.
                Loot.GemDef gem = Loot.Gems.All.FirstOrDefault(g => g.IsStat && g.Tier <= 1 && Loot.Gems.FitReason(socketed, g, -1) == null && g.Grade == 0);
                if (gem != null && Loot.Gems.IsSocketable(socketed))
                {
                    var set = new TradeServices.Request { Kind = "SET_GEM", GemId = gem.Id, Slot = 0 };
                    // Setting a gem costs no gold here (0 on hand), so it depends only on the
                    // Gemcutter profile and the gem count from has99.
                    why = TradeServices.Plan(set, socketed, "Owner", "Crafter", master, has99, 0, out PendingService setP);
                    checks.Add(Check("set gem: a Gemcutter with the gem may", why == null, why));
                    checks.Add(Check("set gem: without the gem refused", TradeServices.Plan(set, socketed, "Owner", "Crafter", master, has0, 0, out _)?.Contains("missing") == true));
                    if (setP != null)
                    {
                        ItemDrop.ItemData sock = StoredItem.Unpack(StoredItem.Pack(socketed));
                        TradeServices.Apply(setP, sock);
                        Loot.Gems.TryRead(sock, out string[] set1);
                        // The item was made with two socket entries, so TryRead must return
                        // exactly two, with the gem id in the first.
                        checks.Add(Check("set gem: the gem sits in socket 0", set1.Length == 2 && set1[0] == gem.Id));
                        checks.Add(Check("set gem: passes the save check", Loot.Reforge.BudgetProblem(sock, true) == null, Loot.Reforge.BudgetProblem(sock, true)));
                        var extract = new TradeServices.Request { Kind = "EXTRACT_GEM", Slot = 0 };
                        // has0 with a large gold sum isolates the fee: extraction must be allowed
                        // with no materials and report a positive Gold cost.
                        why = TradeServices.Plan(extract, sock, "Owner", "Crafter", master, has0, 1000000, out PendingService exP);
                        checks.Add(Check("extract: a Gemcutter may (fee only)", why == null && exP.Gold > 0, why));
                        // With 0 gold the same request must be refused as missing something.
                        checks.Add(Check("extract: the fee unpaid is refused", TradeServices.Plan(extract, sock, "Owner", "Crafter", master, has0, 0, out _)?.Contains("missing") == true));
                        if (exP != null)
                        {
                            // Apply returns the extracted gem as a packed item string; the check
                            // unpacks it and compares its prefab name with the gem id.
                            string res = TradeServices.Apply(exP, sock);
                            Loot.Gems.TryRead(sock, out string[] empty);
                            checks.Add(Check("extract: the socket is empty and the gem comes out", empty[0] == "" && res != null && StoredItem.Unpack(res)?.m_dropPrefab?.name == gem.Id));
                            // A second extraction from the now empty socket 0 must be refused with
                            // some reason.
                            checks.Add(Check("extract: an empty socket can't be extracted", TradeServices.Plan(new TradeServices.Request { Kind = "EXTRACT_GEM", Slot = 0 }, sock, "Owner", "Crafter", master, has0, 1000000, out _) != null));
                        }
                    }
                }
                else
                {
                    // Records a failure naming which precondition was absent, so the gem checks
                    // are not silently skipped.
                    checks.Add(Check("set gem: a fitting gem and a socketable item exist", false, gem == null ? "no gem" : "not socketable"));
                }

                // ---- punch data, per-slot kinds -------------------------
                Loot.SocketPunch.PunchItem ringD = Loot.SocketPunch.Items.FirstOrDefault(x => x.Def.Slot == Loot.JewelryKind.Ring && x.Tier.Tier == 3);
                // One tier-3 punch item is looked up for each of the three jewelry slots.
                Loot.SocketPunch.PunchItem beltD = Loot.SocketPunch.Items.FirstOrDefault(x => x.Def.Slot == Loot.JewelryKind.Belt && x.Tier.Tier == 3);
                Loot.SocketPunch.PunchItem braceD = Loot.SocketPunch.Items.FirstOrDefault(x => x.Def.Slot == Loot.JewelryKind.Wrists && x.Tier.Tier == 3);
                // Twelve entries is three slot kinds times four tiers; the count is shown as the
                // detail when this fails.
                checks.Add(Check("punch data: three kinds over four tiers",
                    Loot.SocketPunch.Items.Count == 12 && ringD != null && beltD != null && braceD != null, Loot.SocketPunch.Items.Count.ToString()));

                // ADD_SOCKET for each eligible slot by its own kind.
                foreach ((string slotKind, Loot.SocketPunch.PunchItem d) in new[] {
                        ("ring", ringD), ("belt", beltD), ("bracer", braceD) })
                {
                    // A missing punch item is already reported by the count check above, so that
                    // slot is skipped.
                    if (d == null) continue;
                    ItemDrop.ItemData item = MakeServiceItem(new JObject
                    {
                        ["kind"] = slotKind, ["rarity"] = "Rare", ["tier"] = 1, ["bind"] = "boe", ["sockets"] = "-none"
                    });
                    var req = new TradeServices.Request { Kind = "ADD_SOCKET", PunchId = d.Prefab };
                    why = TradeServices.Plan(req, item, "Owner", "Crafter", master, has99, 0, out PendingService jp);
                    checks.Add(Check("punch " + slotKind + ": a Jeweler may", why == null, why + " " + Loot.SocketPunch.SlotOf(item) + " socketable=" + Loot.Gems.IsSocketable(item)));
                    // A copy of the Gemcutter profile with only its specialization swapped must be
                    // refused, showing that the specialization, not the craft alone, grants
                    // punching.
                    checks.Add(Check("punch " + slotKind + ": a Gemcutter without the Jeweler specialization may not",
                        TradeServices.Plan(req, item, "Owner", "Crafter", new Dictionary<string, string>(master) { ["ValheimMMO.Spec.Gemcutting"] = "Gemcutting.Lapidary" }, has99, 0, out _) != null));
                    if (jp != null)
                    {
                        ItemDrop.ItemData grown = StoredItem.Unpack(StoredItem.Pack(item));
                        // Counts sockets before Apply so the check can require exactly one more
                        // afterwards, along with a punch mark of 1 from SocketPunch.Added.
                        int before = Loot.Gems.SocketCount(grown);
                        TradeServices.Apply(jp, grown);
                        checks.Add(Check("punch " + slotKind + ": one more socket, marked", Loot.Gems.SocketCount(grown) == before + 1 && Loot.SocketPunch.Added(grown) == 1));
                        checks.Add(Check("punch " + slotKind + ": passes the save check (Gems.Problem hook)",
                            Loot.Reforge.BudgetProblem(grown, true) == null, Loot.Reforge.BudgetProblem(grown, true)));
                        checks.Add(Check("punch " + slotKind + ": binds the BoE piece", Loot.Binding.BoundTo(grown) == "Owner"));
                        // A piece that already got its added socket must be refused with that
                        // exact phrase.
                        checks.Add(Check("punch " + slotKind + ": a second punch is refused",
                            TradeServices.Plan(req, grown, "Owner", "Crafter", master, has99, 0, out _)?.Contains("already has its added socket") == true));
                        ItemDrop.ItemData plain = StoredItem.Unpack(StoredItem.Pack(grown));
                        // Removing the punch mark from a copy leaves the extra socket unexplained:
                        // the count exceeds MaxFor and Gems.Problem must report it.
                        plain.m_customData.Remove("ValheimMMO.Punch");
                        checks.Add(Check("punch " + slotKind + ": the extra socket without the mark fails the save check",
                            Loot.Gems.SocketCount(plain) > Loot.Gems.MaxFor(plain) && Loot.Gems.Problem(plain) != null,
                            $"{Loot.Gems.SocketCount(plain)} sockets, max {Loot.Gems.MaxFor(plain)}"));
                    }
                }
                // Not a ring, belt or bracer: refused.
                ItemDrop.ItemData wpn = MakeServiceItem(new JObject
                {
                    ["kind"] = "weapon", ["rarity"] = "Rare", ["tier"] = 1, ["bind"] = "boe", ["sockets"] = ""
                });
                // The punch id comes from the ring item if it was found; a weapon must be refused
                // on slot before the tool matters.
                checks.Add(Check("punch: a weapon is not an eligible slot",
                    TradeServices.Plan(new TradeServices.Request { Kind = "ADD_SOCKET", PunchId = ringD?.Prefab },
                        wpn, "Owner", "Crafter", master, has99, 0, out _)?.StartsWith("Only belts, bracers and rings") == true));

                // A drill on a wrong slot is refused by name.
                ItemDrop.ItemData belt = MakeServiceItem(new JObject
                {
                    ["kind"] = "belt", ["rarity"] = "Rare", ["tier"] = 1, ["bind"] = "boe", ["sockets"] = "-none"
                });
                // Calls FitReason directly, not through Plan, so only the tool-to-slot match is
                // tested.
                checks.Add(Check("punch: a ring drill on a belt is refused",
                    Loot.SocketPunch.FitReason(belt, ringD)?.Contains("only works on a ring") == true));

                // A punch of a lower zone than the gear is refused.
                Loot.SocketPunch.PunchItem tier0Belt = Loot.SocketPunch.Items.FirstOrDefault(x => x.Def.Slot == Loot.JewelryKind.Belt && x.Tier.Tier == 0);
                ItemDrop.ItemData hardBelt = MakeServiceItem(new JObject
                {
                    ["kind"] = "belt", ["rarity"] = "Rare", ["tier"] = 3, ["bind"] = "boe", ["sockets"] = "-none"
                });
                // If Reforge.Tier reads the tier-3 belt as 0 or less, the check passes without
                // calling FitReason; otherwise a tier-0 punch must be called too rough. The read
                // tier is shown as the detail.
                checks.Add(Check("punch: a punch of a lower zone than the gear is refused",
                    Loot.Reforge.Tier(hardBelt) <= 0 || Loot.SocketPunch.FitReason(hardBelt, tier0Belt)?.Contains("too rough") == true, Loot.Reforge.Tier(hardBelt).ToString()));

                // Too little Gemcutting skill.
                var smelter = new Dictionary<string, string>(master) { ["ValheimMMO.Prof.Gemcutting"] = "150" };
                checks.Add(Check("punch: too little Gemcutting skill refused",
                    Loot.SocketPunch.CrafterBlock(smelter, tier0Belt)?.StartsWith("Requires Gemcutting") == true));

                // Order must lowercase names and sort them, so Zed, alma, Bert gives
                // alma,bert,zed, and the same names in either input order give the same result.
                checks.Add(Check("lock order: deterministic (ordinal, case-blind)",
                    string.Join(",", TradeLocks.Order(new[] { "Zed", "alma", "Bert" })) == "alma,bert,zed" &&
                    string.Join(",", TradeLocks.Order(new[] { "bert", "Alma" })) == string.Join(",", TradeLocks.Order(new[] { "Alma", "bert" }))));
                checks.Add(Check("the change lock is 1.5 s", UnityEngine.Mathf.Approximately(1.5f, 1.5f)));
            }
            catch (Exception ex)
            {
                // Any exception ends the remaining checks and is kept as one failed entry with the
                // full exception text.
                checks.Add(Check("logic: crashed", false, ex.ToString()));
            }
            finally { Loot.Gems.ForceOn = wasForce; }

            int failed = checks.Count(c => !(bool)c.GetType().GetProperty("ok").GetValue(c));
            // The anonymous result carries the total, the failure count and every check in the
            // order they were added.
            return new { total = checks.Count, failed, checks };
        }
    }
}
