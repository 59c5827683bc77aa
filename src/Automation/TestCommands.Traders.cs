/*
 * Test-automation command handlers for traders and for item services. TryHandleTraders maps a
 * command name to one call into TraderServer, TraderScarcity, TraderClient or a placed TraderUnit,
 * and puts the reply in result. It returns false for names it does not know, so another handler
 * can try them. The item helpers work as a set: MakeServiceItem builds an item and stamps it with
 * a fresh random tag, Tagged finds that item again in the inventory by its tag, SvcRequest builds
 * a service request and fills in fields the caller left out from the item, and SvcInspect reports
 * the item's resulting state in one object.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Loot;
using ValheimMMO.Npcs;
using ValheimMMO.Npcs.Traders;
using ValheimMMO.Quests;
using ValheimMMO.Stats;
using ValheimMMO.UI;
using TSvc = ValheimMMO.Social.TradeServices;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Returns true with result set for every known command, and false with result null from
        /// default. String arguments and nullable casts read a missing key as null, and the ??
        /// defaults rely on that.
        /// </summary>
        private static bool TryHandleTraders(string cmd, JObject args, out object result)
        {
            // A prefab the scene does not know as a creature.
            bool NoCreature(string s)
            {
                // This is also true when no scene exists yet, so then every foe prefab is reported
                // as a problem.
                return ZNetScene.instance == null || ZNetScene.instance.GetPrefab(s) == null;
            }

            // Cleared first so that the default path leaves a null result.
            result = null;
            switch (cmd)
            {
            case "trader_info":
            {
                // A read-only diagnostic snapshot. For each trader, items lists pool and offering
                // prefabs that NoItemPrefab flags, namedMissing lists named ids for which
                // NamedItems.Get returns null, and errands keeps quests whose npc equals the
                // trader id. HealthOf is read twice, once with the hard flag false and once with
                // it true.
                TraderFile d = TraderData.Data;
                result = new
                {
                    file          = TraderData.LoadedFrom,
                    registered    = TraderPrefabs.Registered.ToArray(),
                    problems      = TraderPrefabs.Problems.ToArray(),
                    traders       = d.traders.Select(t => new
                    {
                        t.id,
                        t.name,
                        t.title,
                        route       = t.route.ToArray(),
                        stops       = TraderServer.Route(t).ToArray(),
                        escorts     = t.escorts,
                        cart        = t.cart,
                        poolCount   = t.pool.Count,
                        items       = t.pool.Select(r => r.prefab)
                                          .Concat(t.offerings.Select(o => o.prefab))
                                          .Where(NoItemPrefab)
                                          .ToArray(),
                        namedMissing = t.named.Where(n => NamedItems.Get(n.id) == null)
                                              .Select(n => n.id)
                                              .ToArray(),
                        errands     = TraderData.Errands()
                            .Where(q => q.npc == t.id)
                            .Select(q => new { id = q.id, turnIn = q.turnIn, title = q.title,
                                               minLevel = q.minLevel, rewardGold = q.rewardGold })
                            .ToArray(),
                        health      = TraderPrefabs.HealthOf(t, false),
                        healthHard  = TraderPrefabs.HealthOf(t, true),
                        level       = TraderPrefabs.LevelOf(t),
                        professions = t.professions.ToArray()
                    }).ToArray(),
                    foes          = d.foes
                        .SelectMany(kv => kv.Value.normal.Concat(kv.Value.hard))
                        .Select(f => f.prefab).Where(NoCreature).Distinct().ToArray(),
                    goodsProblems = d.professionGoods
                        .SelectMany(kv => kv.Value)
                        .Select(g => g.prefab)
                        .Where(NoItemPrefab).Distinct().ToArray(),
                    keeper        = d.keeper,
                    keeperHasErrand = QuestManager.Npc(d.keeper) != null
                };
                return true;
            }
            case "trader_list":
                // The id is passed through as given and may be null.
                result = TraderServer.Describe((string)args["id"]);
                return true;

            case "trader_route":
                // A missing id throws an ArgumentException whose message is "id", raised by the
                // null-coalescing throw.
                result = TraderServer.RouteOf(
                    (string)args["id"] ?? throw new ArgumentException("id"));
                return true;

            case "trader_risk":
                result = TraderServer.Risk();
                return true;

            case "trader_move":
            {
                // Move returns an error string or null. A null error becomes ok = true. The
                // progress argument is optional and goes in as null when left out.
                string e = TraderServer.Move((string)args["id"], (string)args["camp"],
                    (float?)args["progress"]);
                result = new { ok = e == null, error = e };
                return true;
            }

            case "trader_fight":
                // The hard argument defaults to false when it is absent.
                result = new { ok = TraderServer.ForceFight(
                    (string)args["id"], (bool?)args["hard"] ?? false) };
                return true;
            case "trader_kill":
            {
                // Same contract as trader_move: a null error string means success.
                string e = TraderServer.Kill((string)args["id"], (string)args["killer"]);
                result = new { ok = e == null, error = e };
                return true;
            }
            case "trader_revive":
            {
                string e = TraderServer.ForceRevive((string)args["id"]);
                result = new { ok = e == null, error = e };
                return true;
            }
            case "trader_progress":
            {
                // The kills and count arguments default to 0. The prefab and rite arguments may be
                // null.
                string e = TraderServer.AddProgress((string)args["id"],
                    (int?)args["kills"] ?? 0, (string)args["prefab"],
                    (int?)args["count"] ?? 0, (string)args["rite"]);
                result = new { ok = e == null, error = e };
                return true;
            }
            case "trader_clock":
                // The seconds argument is cast to a non-nullable long, unlike the other numbers
                // here, so it has no default. Now is read after the offset is set.
                TraderServer.ClockOffset = (long)args["seconds"];
                result = new { now = TraderServer.Now, offset = TraderServer.ClockOffset };
                return true;
            case "trader_reset":
                TraderServer.Reset();
                result = true;
                return true;

            case "trader_reroll":
            {
                // Reroll returns nothing, so the reply is just true.
                TraderServer.Reroll((string)args["id"]);
                result = true;
                return true;
            }
            case "trader_preview":
                // The visits argument defaults to 200 when it is absent.
                result = TraderServer.Preview((string)args["id"],
                    (string)args["camp"], (int?)args["visits"] ?? 200);
                return true;

            // The market the trader reads from. trader_scarcity reports it;
            // trader_scarcity_force sets a shortage directly; trader_census
            // starts a count.
            case "trader_scarcity":
                result = TraderScarcity.Describe();
                return true;
            case "trader_scarcity_force":
                // The tier and value arguments go in as null when absent. Describe is then called
                // so the reply shows the state after the force.
                TraderScarcity.Force(
                    (string)args["profession"],
                    (int?)args["tier"],
                    (float?)args["value"]);
                result = TraderScarcity.Describe();
                return true;
            case "trader_census":
                // Running is read immediately after Begin returns.
                TraderScarcity.Begin();
                result = new { running = TraderScarcity.Running };
                return true;

            case "trader_client":
                result = TraderClient.Describe();
                return true;
            case "trader_client_request":
                TraderClient.Request();
                // States is read right after Request returns.
                result = new { states = TraderClient.States };
                return true;
            case "trader_offer":
                // The count argument defaults to 10.
                result = new { ok = TraderClient.Offer(
                    (string)args["id"], (string)args["prefab"],
                    (int?)args["count"] ?? 10) };
                return true;
            case "trader_rite":
                TraderClient.Rite((string)args["id"]);
                result = true;
                return true;

            // Find the trader's stand-in, put the player beside it when out of
            // reach, and press its interact prompt. The result says whether it
            // was in range and whether the vendor dialog is open.
            case "trader_interact":
            {
                // Takes the first unit with the given trader id that is not an escort. Escorts are
                // excluded so the lookup lands on a unit other than an escort.
                var unit = TraderUnit.All.FirstOrDefault(u => u.Trader == (string)args["id"] && !u.Escort);
                var npc = unit != null ? unit.GetComponent<QuestNpc>() : null;
                // A missing unit, a unit without a QuestNpc, and a missing local player all give
                // the same "not near" reply.
                if (npc == null || Player.m_localPlayer == null)
                {
                    result = new { ok = false, error = "not near" };
                    return true;
                }
                var me = Player.m_localPlayer;
                float d = Utils.DistanceXZ(me.transform.position, unit.transform.position);
                // Reach is 5 units measured on the XZ plane only. The same 5f bound gates both the
                // interact call and the ok flag.
                if (d >= 5f)
                {
                    var mm = me.transform;
                    // The player is placed 2 units along the unit's right vector, at the unit's
                    // height. For example, a unit at (10,0,10) whose right is +x puts the player
                    // at (12,0,10), an XZ distance of 2, which is under 5.
                    Vector3 bp = unit.transform.position + unit.transform.right * 2f;
                    bp.y = unit.transform.position.y;
                    mm.position = bp;
                    // The Rigidbody position is set too, so the body and the transform agree on
                    // the new spot.
                    var bmm = me.GetComponent<Rigidbody>();
                    if (bmm != null) bmm.position = bp;
                    // The distance is measured again after the move, and this measured value
                    // decides ok.
                    d = Utils.DistanceXZ(me.transform.position, unit.transform.position);
                }
                if (d < 5f)
                {
                    npc.Interact(Player.m_localPlayer, false, false);
                }
                // The open field is read right after Interact returns.
                result = new { ok = d < 5f,
                               dist = d, open = VendorDialog.IsOpen };
                return true;
            }
            default:
                return false;
            }
        }

        /// <summary>An inventory item found by the test tag it carries —
        /// never by index.</summary>
        private static ItemDrop.ItemData Tagged(string spec)
        {
            // The spec must start with "tag:". A null spec, an empty one or any other prefix
            // throws.
            if (string.IsNullOrEmpty(spec) || !spec.StartsWith("tag:"))
                throw new ArgumentException("item: tag:<id>");
            // Compares the text after "tag:" with each item's TestTag custom data and takes the
            // first match. If no item matches, it throws.
            return Me.GetInventory().GetAllItems().FirstOrDefault(i =>
                       i.m_customData.TryGetValue(TestTag, out string t) && t == spec.Substring(4))
                   ?? throw new ArgumentException("'" + spec + "' is not in the inventory");
        }

        private static ItemDrop.ItemData MakeServiceItem(JObject args)
        {
            // The kind argument is case-insensitive and defaults to weapon.
            string kind = ((string)args["kind"] ?? "weapon").ToLowerInvariant();
            // The rarity argument is parsed case-insensitively and defaults to Rare. An unknown
            // name makes Enum.Parse throw.
            Rarity r = (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Rare", true);
            int tier = (int?)args["tier"] ?? 1;

            ItemDrop.ItemData item = null;
            if (kind == "weapon" || kind == "armor")
            {
                // Up to 60 pool rolls until one is the kind asked for:
                // LootRoller decides weapon-or-gear, not us.
                for (int i = 0; i < 60; i++)
                {
                    item = LootRoller.CreateGear(tier, r, ItemRole.Any);
                    if (item != null && Gems.SlotOf(item) != null
                        && (kind == "weapon") == (Gems.SlotOf(item) == "Weapon")) break;
                    item = null;
                }
            }
            else
            {
                // For belt and bracer, the def whose tier is nearest the requested one wins, and
                // ties go to the earlier def because OrderBy is stable. For example, with tiers 1
                // and 3 and a request for 2, both are 1 away, so tier 1 is chosen. First throws if
                // no def exists.
                string prefab = kind == "belt" ? Belts.Defs.OrderBy(b => Math.Abs(b.Tier - tier))
                                                         .First().Prefab
                              : kind == "ring" ? "MMO_Ring"
                              : kind == "bracer" ? ArmorPieces.Defs.Where(d => d.Slot == PieceSlot.Wrists)
                                                     .OrderBy(d => Math.Abs(d.Tier - tier)).First().Prefab
                              : throw new ArgumentException("kind: weapon, armor, belt, ring or bracer");
                item = ItemCodec.NewItem(prefab) ??
                       throw new InvalidOperationException("no prefab " + prefab);
                // These prefabs are not rolled, so rarity is applied to them separately.
                LootRoller.ApplyRarity(item, r, tier, ItemRole.Any);
            }
            if (item == null) throw new InvalidOperationException("no gear for that tier");

            // Sockets are cleared; sockets=... puts an explicit colour list,
            // and -none leaves them empty.
            item.m_customData.Remove("ValheimMMO.Sockets");
            // Both socket keys are removed so that the item starts with no sockets, whatever the
            // roll gave it.
            item.m_customData.Remove("ValheimMMO.Punch");
            if (args["sockets"] != null)
            {
                // The sockets argument is split on '|', so "a|b" asks for two colours. A single
                // "-none" leaves the item with no sockets.
                string[] colors = ((string)args["sockets"]).Split('|');
                if (!(colors.Length == 1 && colors[0] == "-none"))
                    Gems.Put(item, colors);
            }

            // Bind last.
            string bind = ((string)args["bind"] ?? "none").ToLowerInvariant();
            // BoundTo is removed first, so none and boe never keep an owner name. Any other bind
            // value only clears that key.
            item.m_customData.Remove("ValheimMMO.BoundTo");
            if (bind == "none") Binding.Set(item, BindType.None);
            else if (bind == "boe") Binding.Set(item, BindType.Equip);
            else if (bind == "soulbound")
            {
                Binding.Set(item, BindType.Equip);
                // Soulbound is built as the Equip bind type plus an owner name.
                item.m_customData["ValheimMMO.BoundTo"] = Me.GetPlayerName();
            }

            // A fresh tag on every make, so a suite can hold two of equal
            // rarity and tier and still tell them apart.
            item.m_customData[TestTag] = Guid.NewGuid().ToString("N").Substring(0, 10);
            return item;
        }

        /// <summary>The service request, with what the suite leaves out
        /// defaulted from the item itself.</summary>
        private static TSvc.Request SvcRequest(JObject args, ItemDrop.ItemData item)
        {
            // Kind is upper-cased and becomes "" when it is absent. Slot defaults to -1.
            var req = new TSvc.Request
            {
                Kind    = ((string)args["kind"] ?? "").ToUpperInvariant(),
                Stat    = (string)args["stat"],
                GemId   = (string)args["gem"],
                PunchId = (string)args["punch"],
                Slot    = (int?)args["slot"] ?? -1
            };
            // Without an item, no defaults can be derived, so the fields stay as the caller gave
            // them.
            if (item == null) return req;

            if (req.Kind == "ENCHANT" && req.Stat == null)
                req.Stat = Enchants.Options(item).Select(s => s.ToString()).FirstOrDefault();
            if (req.Kind == "SET_GEM" && req.GemId == null)
                req.GemId = Gems.All.Where(g => g.IsStat && g.Grade == 0
                                && Gems.FitReason(item, g) == null)
                                 .OrderBy(g => g.Tier).Select(g => g.Id).FirstOrDefault();
            if (req.Kind == "ADD_SOCKET" && req.PunchId == null)
                req.PunchId = SocketPunch.Items.Where(x => SocketPunch.FitReason(item, x) == null)
                                       .OrderBy(x => x.Tier.Tier).Select(x => x.Prefab).FirstOrDefault();
            return req;
        }

        /// <summary>Everything the harness grades about an item, in one read.</summary>
        private static object SvcInspect(ItemDrop.ItemData item)
        {
            // The Try results are ignored. The enchant field below is filled only when the enchant
            // key is present, so stat and value are used only then.
            Gems.TryRead(item, out string[] sockets);
            Enchants.TryGet(item, out StatType stat, out int value);
            return new
            {
                tag      = item.m_customData.TryGetValue(TestTag, out string t) ? t : null,
                prefab   = item.m_dropPrefab != null ? item.m_dropPrefab.name : null,
                name     = ItemCodec.DisplayName(item),
                enchant  = item.m_customData.ContainsKey("ValheimMMO.Enchant") ? stat + "|" + value : null,
                sockets,
                punch    = SocketPunch.Added(item),
                binding  = Binding.Get(item).ToString(),
                boundTo  = Binding.BoundTo(item),
                equipped = item.m_equipped,
                money    = Reforge.BudgetProblem(item),
                tier     = Reforge.Tier(item),
                rarity   = LootRoller.GetRarity(item).ToString(),
                punchSlot = SocketPunch.SlotOf(item).ToString(),
                socketable = Gems.IsSocketable(item),
                custom   = item.m_customData        // every key
            };
        }
    }
}
