/*
 * Handles one group of test-harness commands: each TryHandle method matches a command string,
 * reads its optional arguments from the JSON object with defaults, and returns true with an
 * anonymous result object, or false so the caller can try another handler. The dupe-watch handler
 * copies items and reads audit, spawn, creature-sense and stamina values. The economy handler
 * reports the economy rules, quotes deposits and repair costs, drives respecs, item binding and
 * the trade service, and runs a self-check. Report and EcoSelfCheck pack items the way the server
 * does, so the result shows whether the server would accept them. The rest are small argument
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using Newtonsoft.Json.Linq;
using ValheimMMO.Core;
using UnityEngine;
using HarmonyLib;
using ValheimMMO.Classes;
using ValheimMMO.Currency;
using ValheimMMO.Dungeons;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.WowHud;
using ValheimMMO.World;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Looks up an online player by name, or takes the first online player when the name is
        /// null, and returns its body. It throws when no player matches or when the match has no
        /// body, so callers never get null.
        /// </summary>
        private static Player SysBody(string name) =>
            (name != null
                ? DungeonServer.OnlinePlayers().FirstOrDefault(p => DungeonServer.Same(p.Name, name))
                : DungeonServer.OnlinePlayers().FirstOrDefault())?.Body
            ?? throw new System.ArgumentException("no such player here: " + name);

        /// <summary>
        /// Reads a JSON array as a ground position, using the first element as x, the last as z,
        /// and zero for y. For example [3, 7] gives (3, 0, 7) and [1, 2, 3] gives (1, 0, 3).
        /// Anything that is not an array of at least two elements gives the origin.
        /// </summary>
        private static Vector3 V(JToken t)
        {
            JArray a = t as JArray;
            return (a != null && a.Count >= 2) ?
                new Vector3((float)a[0], 0f, (float)a[a.Count - 1]) : Vector3.zero;
        }

        /// <summary>Item copies, the item audit, the greydwarf horde knobs, creature senses
        /// and the stamina bar.</summary>
        private static bool TryHandleDupeWatch(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "dupe_clone":
                {
                    var gear = GearAt(args, false);
                    // The copy is marked unequipped so it goes into the bag as a loose item and
                    // does not show as worn next to the original.
                    var copy = gear.Clone();
                    copy.m_equipped = false;
                    // A full inventory makes AddItem return false, which this case reports as an
                    // error rather than leaving the copy unplaced.
                    if (!Me.GetInventory().AddItem(copy)) throw new System.InvalidOperationException("no room for the copy");
                    result = new { dropPrefab = gear.m_dropPrefab?.name, pos = Pos(copy) };
                    return true;
                }
                case "item_audit_state":
                    // A missing "flush" casts to a null bool, which is not true, so the queue is
                    // only flushed when the caller asks for it.
                    if ((bool?)args["flush"] == true) ItemAudit.TestFlush();
                    result = new { queued = ItemAudit.TestQueued };
                    return true;

                case "greydwarf_scale":
                {
                    // With no arguments this asks about one player, a cap of 3 and a share of 0.6.
                    // The computed max is rounded to three places to keep the result stable.
                    int many = (int?)args["players"] ?? 1, cap = (int?)args["max"] ?? 3;
                    float share = (float?)args["share"] ?? 0.6f;
                    SpawnDemand.GreydwarfScale(many, cap, share, out float max, out int sat);
                    result = new { max = Math.Round(max, 3), saturateDemand = sat };
                    return true;
                }
                case "senses_of":
                {
                    string name = (string)args["prefab"] ?? "Greydwarf";
                    // Distances are measured from the local player, or from the world origin when
                    // there is none, so the nearest live instance of the prefab is the one
                    // reported.
                    Vector3 at = Me != null ? Me.transform.position : Vector3.zero;
                    var n = Character.GetAllCharacters()
                        .Where(x => x != null && Utils.GetPrefabName(x.gameObject) == name)
                        .OrderBy(x => Vector3.Distance(x.transform.position, at))
                        .FirstOrDefault() ?? throw new System.InvalidOperationException("no " + name + " near");
                    var ai = n.GetComponent<MonsterAI>();
                    // The live creature's ranges sit next to the prefab's and the two config
                    // values, so a change made at runtime shows up as a difference between them. A
                    // creature or prefab without MonsterAI gives nulls instead of failing.
                    var p = ZNetScene.instance.GetPrefab(name)?.GetComponent<MonsterAI>();
                    result = new { view = ai?.m_viewRange, heard = ai?.m_hearRange, alert = ai?.m_alertRange,
                        prefabView = p?.m_viewRange, prefabHear = p?.m_hearRange, prefabAlert = p?.m_alertRange,
                        keenSight = CreatureAI.GreydwarfSight?.Value, socialMax = CreatureAI.GreydwarfSocialMax?.Value };
                    return true;
                }

                case "stamina_bar":
                {
                    var me = Me ?? throw new System.InvalidOperationException("no player");
                    result = new { stamina = me.GetStamina(), max = me.GetMaxStamina(), text = UnitFrames.TestStaminaText };
                    return true;
                }
            }
            return false;
        }

        /// <summary>Gold, auctions and the trade window.</summary>
        private static bool TryHandleEconomy(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "eco_rules":
                    // A snapshot of every economy constant, with the binding table flattened to a
                    // bind type and minimum rarity per source.
                    result = new {
                        durations = EconomyRules.AuctionDurations, deposit = EconomyRules.DepositPercent,
                        minBasis = EconomyRules.MinDepositBasis, cut = EconomyRules.CutPercent,
                        listings = EconomyRules.MaxListings, maxPrice = EconomyRules.MaxPrice,
                        postage = EconomyRules.Postage, codMax = EconomyRules.CodMax,
                        codExpireDays = EconomyRules.CodExpireDays, expireDays = EconomyRules.MailExpireDays,
                        trade = EconomyRules.TradeSlots, service = EconomyRules.ServiceSlots,
                        respec = EconomyRules.RespecSteps, respecFull = EconomyRules.RespecFullLevel,
                        respecDecayHours = EconomyRules.RespecDecayHours, respecFree = EconomyRules.RespecFreeBelowLevel,
                        binding = EconomyRules.Binding.ToDictionary(kv => kv.Key, kv => new { bind = kv.Value.Bind, minRarity = kv.Value.MinRarity })
                    };
                    return true;

                case "eco_deposit":
                    // With an item, its vendor value comes from packing it as the server would,
                    // and a deposit is quoted for each auction duration, keyed by the hours as
                    // text. Without one, the raw formulas run on the given numbers, defaulting to
                    // vendor 0, 24 hours and price 0.
                    if (args["item"] != null)
                    {
                        var item = FindTradable((string)args["item"]);
                        long vendor = StoredItem.VendorValueOf(StoredItem.Pack(item));
                        result = new
                        {
                            vendor,
                            byHours = EconomyRules.AuctionDurations.ToDictionary(h => h.ToString(), h => AuctionClient.DepositOf(item, h))
                        };
                    }
                    else
                    {
                        result = new {
                            deposit = EconomyRules.Deposit((long?)args["vendor"] ?? 0L, (int?)args["hours"] ?? 24),
                            cut = EconomyRules.Cut((long?)args["price"] ?? 0L)
                        };
                    }
                    return true;

                case "eco_binding":
                    result = EcoBinding(args);
                    return true;

                case "eco_respec":
                {
                    string op = (string)args["op"] ?? "curve";
                    // The level is read up front because only the curve branch uses it, and the
                    // pay branch may change progression.
                    int level = ProgressionData.Get(Me).Level;
                    if (op == "pay")
                    {
                        long cost = MasteryTrees.RespecCost(Me);
                        long before = Gold.Get(Me);
                        // A zero cost resets without touching gold. Otherwise the reset only
                        // happens when the spend succeeds, and the cost > 0 flag tells Reset that
                        // gold was paid.
                        bool paid = cost == 0 || Gold.TrySpend(Me, cost);
                        if (paid) MasteryTrees.Reset(Me, cost > 0);
                        // The price and count after the reset are returned so the caller can see
                        // the next respec get dearer.
                        result = new { cost, paid, goldBefore = before, goldAfter = Gold.Get(Me),
                            price = MasteryTrees.RespecCost(Me), counted = MasteryTrees.RespecCount(Me) };
                    }
                    else if (op == "forget") { Me.m_customData.Remove("ValheimMMO.RespecCount"); result = new { price = MasteryTrees.RespecCost(Me), counted = MasteryTrees.RespecCount(Me) }; }
                    else
                        result = new {
                            level,
                            price = MasteryTrees.RespecCost(Me),
                            counted = MasteryTrees.RespecCount(Me),
                            curve = Enumerable.Range(0, EconomyRules.RespecSteps.Length + 1)
                                .Select(n => EconomyRules.RespecFee(level, n)).ToArray(),
                            fees = Enumerable.Range(0, EconomyRules.RespecSteps.Length + 1)
                                .Select(n => EconomyRules.RespecFee(60, n)).ToArray(),
                            decayed = Enumerable.Range(0, 5).Select(d => EconomyRules.RespecCounted(4, d * EconomyRules.RespecDecayHours)).ToArray(),
                        };
                    return true;
                }

                case "eco_repair":
                {
                    // The rarity name is matched without regard to case and defaults to Rare. An
                    // unknown name makes Enum.Parse throw.
                    var rarity = (Rarity)System.Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Rare", true);
                    var piece = LootRoller.CreateGear((int?)args["tier"] ?? 2, rarity, ItemRole.Any) ?? throw new System.InvalidOperationException("no gear for that tier");
                    // The missing fraction is clamped to 0..1, so with a max of 400 and missing
                    // 0.25 the piece is left at 300 durability.
                    float missing = Mathf.Clamp01((float?)args["missing"] ?? 0.5f);
                    piece.m_durability = piece.GetMaxDurability() * (1f - missing);
                    result = new
                    {
                        itemLevel = LootRoller.ItemLevel(piece), rarity = rarity.ToString(),
                        missing,
                        cost = Durability.GoldCostWith(piece, 1f), fullCost = Durability.GoldCostWith(Damaged(piece, 1f), 1f),
                        endgame = Durability.IsEndgame(piece)
                    };
                    return true;
                }

                case "eco_service":
                    // The op defaults to "set", so any op other than "clear" sends the named item
                    // as the service item.
                    if (((string)args["op"] ?? "set") == "clear") { TradeClient.ClearService(); result = new { ok = true }; }
                    else result = new { sent = TradeClient.SetService(FindTradable((string)args["item"])) };
                    return true;

                case "eco_selfcheck":
                    // One pass over the binding rules and the economy arithmetic, so the harness can
                    // tell the two apart from the one line that failed.
                    result = EcoSelfCheck();
                    return true;
            }
            return false;
        }

        /// <summary>The same item with its durability cut.</summary>
        private static ItemDrop.ItemData Damaged(ItemDrop.ItemData item, float missing)
        {
            // The copy gets its own custom-data dictionary, so writes to one item's data do not
            // show up on the other, and its durability is set to zero.
            var copy = item.Clone();
            copy.m_customData = new Dictionary<string, string>(item.m_customData);
            copy.m_durability = 0f;
            return copy;
        }

        /// <summary>
        /// With "make", builds a fresh gear piece, tier 1 by default, and optionally binds it and
        /// assigns a source before bagging it. Other ops act on an item already in the inventory:
        /// "equip" and "unequip" change what is worn, and any other op only reports.
        /// </summary>
        private static object EcoBinding(JObject args)
        {
            string op = (string)args["op"] ?? "make";
            if (op == "make")
            {
                var rarity = (Rarity)System.Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Rare", true);
                var piece = LootRoller.CreateGear((int?)args["tier"] ?? 1, rarity, ItemRole.Any) ?? throw new System.InvalidOperationException("no gear for that tier");
                // Tag it before it leaves the test's hands, so a later "is this the item I stored"
                // check cannot pick the wrong one when two pieces are otherwise alike.
                string tagValue = Guid.NewGuid().ToString("N").Substring(0, 10);
                piece.m_customData[TestTag] = tagValue;

                string bind = (string)args["bind"];
                // "BoP" maps to Pickup and "BoE" to Equip. Any other given value clears the bind,
                // while an omitted value leaves whatever bind the piece was created with.
                if (bind != null) Binding.Set(piece, bind == "BoP" ? BindType.Pickup : bind == "BoE" ? BindType.Equip : BindType.None);
                string source = (string)args["source"];
                // The source is assigned after the explicit bind, so the source's rule is applied
                // on top of it.
                if (source != null) Binding.Assign(piece, source);
                bool added = Me.GetInventory().AddItem(piece);
                // The report is returned even when AddItem fails, with added false, so the caller
                // can still inspect the piece.
                return Report(piece, tagValue, added);
            }

            var item = FindTradable((string)args["item"]);
            if (op == "equip") return new { ok = Me.EquipItem(item, true), report = Report(item, null, true) };
            if (op == "unequip") { Me.UnequipItem(item, true); return Report(item, null, true); }
            return Report(item, null, true);
        }

        private static object Report(ItemDrop.ItemData item, string tag, bool added)
        {
            string reason = null;
            var packed = StoredItem.Pack(item);
            // Describe returns null and sets a reason when the server-side check refuses the
            // packed item. That drives serverAccepts and refusal, and it zeroes the vendor value
            // for refused items.
            var clean = StoredItem.Describe(packed, out reason);
            return new
            {
                added,
                tag,
                prefab = item.m_dropPrefab ? item.m_dropPrefab.name : null,
                rarity = LootRoller.GetRarity(item).ToString(),
                bind = Binding.Get(item).ToString(),
                boundTo = Binding.BoundTo(item),
                boundHere = Binding.IsBound(item),
                canTrade = Binding.CanTrade(item),
                whyNot = TradeRules.WhyNot(item),
                tooltip = Binding.TooltipLine(item),
                serverAccepts = clean != null,
                refusal = reason,
                equipped = item.m_equipped,
                vendor = clean != null ? clean.Vendor : 0L
            };
        }

        /// <summary>Positive and negative cases for the binding rules and the economy formulas.</summary>
        private static object EcoSelfCheck()
        {
            // Makes tier 1 gear and clears its bind, so each case below starts unbound and only
            // the Assign or Set under test decides the binding.
            ItemDrop.ItemData Gear(Rarity r)
            {
                var p = LootRoller.CreateGear(1, r, ItemRole.Any);
                if (p != null) Binding.Set(p, BindType.None);
                return p;
            }

            // Each row records the case name, whether it held, and a detail string that shows the
            // observed value when it failed.
            var rows = new List<object[]>();   // [name, ok, where]
            void Case(string name, bool ok, string where) => rows.Add(new object[] { name, ok, where });

            var rare = Gear(Rarity.Rare);
            var uncommon = Gear(Rarity.Uncommon);
            var common = Gear(Rarity.Common);
            Case("test gear can be made", rare != null && common != null && uncommon != null, "");
            // Without all three pieces the later cases would fail with null references, so the run
            // stops after the one failed row.
            if (rare == null || common == null || uncommon == null) return new { rows };

            // A boss signature is Bind on Pickup, so it is bound the moment it is looted.
            Binding.Assign(rare, "bossSignature");
            Case("a boss signature Rare is Bind on Pickup", Binding.Get(rare) == BindType.Pickup, Binding.Get(rare).ToString());
            string why;
            Case("the server's item check refuses a Bind on Pickup item",
                 StoredItem.Describe(StoredItem.Pack(rare), out why, false) == null && why != null, why);
            Case("TradeRules refuses it for mail and auction", TradeRules.WhyNot(rare) != null, TradeRules.WhyNot(rare));

            // A world drop of the right rarity is Bind on Equip: tradable until it is worn.
            Binding.Assign(uncommon, "worldDrop");
            Case("a world-drop Uncommon is Bind on Equip", Binding.Get(uncommon) == BindType.Equip, Binding.Get(uncommon).ToString());
            // The uncommon piece is checked in order: tradable while unbound, then bound to this
            // player by the first equip, then shown as Soulbound and refused. Reordering these
            // cases changes what each one sees.
            Case("a Bind on Equip item is tradable until equipped",
                 !Binding.IsBound(uncommon) && StoredItem.Describe(StoredItem.Pack(uncommon), out why, false) != null, why);
            Case("it shows 'Binds when equipped'", Binding.TooltipLine(uncommon) == "Binds when equipped", Binding.TooltipLine(uncommon));
            Case("the first equip binds it", Binding.Bind(uncommon, Me) && Binding.IsBound(uncommon)
                 && Binding.IsBoundTo(uncommon, Me.GetPlayerName()), "");
            Case("a bound item shows 'Soulbound' and the server refuses it",
                 Binding.TooltipLine(uncommon) == "Soulbound"
                 && StoredItem.Describe(StoredItem.Pack(uncommon), out why, false) == null, why);

            // The minimum rarity gate: a Common world drop carries no binding at all.
            Binding.Assign(common, "worldDrop");
            Case("a Common world drop stays unbound (minimum rarity Uncommon)", Binding.Get(common) == BindType.None, Binding.Get(common).ToString());
            Case("materials and consumables never bind", Binding.RuleFor("material", Rarity.Epic) == BindType.None
                 && Binding.RuleFor("consumable", Rarity.Epic) == BindType.None, "");
            Case("quest rewards bind on pickup, crafted gear on equip",
                 Binding.RuleFor("quest", Rarity.Common) == BindType.Pickup
                 && Binding.RuleFor("craftedGear", Rarity.Common) == BindType.Equip, "");

            // Assign() never loosens a bind.
            var kept = Gear(Rarity.Rare);
            Binding.Set(kept, BindType.Pickup);
            Binding.Assign(kept, "worldDrop");
            Case("Assign never loosens a Bind on Pickup item", Binding.Get(kept) == BindType.Pickup, "");

            // The economy formulas. 10,000 g keeps every percentage round.
            Case("deposit is 5/15/30% of the vendor value",
                 EconomyRules.Deposit(10000, 2) == 500
                 && EconomyRules.Deposit(10000, 8) == 1500
                 && EconomyRules.Deposit(10000, 24) == 3000,
                 string.Join(",", EconomyRules.AuctionDurations.Select(h => EconomyRules.Deposit(10000, h))));
            Case("a duration that does not exist has no deposit", EconomyRules.Deposit(10000, 12) == 0, "");
            // The 19 g case requires a cut below 1 g to come out as zero.
            Case("the house cut is 5%", EconomyRules.Cut(10000) == 500 && EconomyRules.Cut(19) == 0, "");

            // The client's deposit quote and the server's are the same formula.
            Case("the same deposit client and server side",
                 AuctionClient.DepositOf(rare, 8) == AuctionServer.DepositFor(StoredItem.VendorValueOf(StoredItem.Pack(rare)), 8), "");

            // The respec: the fee rises with each step, is capped, and decays back a step a day.
            long f0 = EconomyRules.RespecFee(60, 0), f1 = EconomyRules.RespecFee(60, 1), f2 = EconomyRules.RespecFee(60, 2);
            Case("the respec fee rises 1g, 5g, 10g", f0 == 10000L
                 && f1 == 50000L && f2 == 100000L,
                 $"{f0},{f1},{f2}");
            long f99 = EconomyRules.RespecFee(60, 99);
            // A huge count of 99 must land on the last step of the fee table and be no lower than
            // the third fee.
            Case("the respec fee is capped", f99 == EconomyRules.RespecSteps[EconomyRules.RespecSteps.Length - 1] && f99 >= f2, f99.ToString());
            // A count of 4 must fall to 2 after 48 hours and to 0 after 216 hours.
            Case("the respec fee decays by one a day", EconomyRules.RespecCounted(4, 0) == 4
                 && EconomyRules.RespecCounted(4, 48) == 2 && EconomyRules.RespecCounted(4, 216) == 0, "");
            // Free below level 10.
            Case("the respec is free below level 10, scaled by level above",
                 EconomyRules.RespecFee(9, 3) == 0
                 && EconomyRules.RespecFee(30, 0) == (long)System.Math.Round(10000d * System.Math.Pow(0.5, 1.8)),
                 EconomyRules.RespecFee(30, 0).ToString());

            // Passed counts the rows that held, and failed lists the names of the rows that did
            // not.
            return new { rows, passed = rows.Count(r => (bool)r[1]),
                         failed = rows.Where(r => !(bool)r[1]).Select(r => r[0]).ToArray() };
        }

        private static MobRank RankArg(JObject args)
        {
            MobRank r;
            // The rank name is matched without regard to case. A missing or unparsable value falls
            // back to Normal.
            return Enum.TryParse((string)args["rank"] ?? "Normal", true, out r) ? r : MobRank.Normal;
        }

        /// <summary>
        /// Builds a kill record from the arguments, using the prefab as both prefab and name, with
        /// defaults of Draugr, level 60, Normal rank, no boss and an empty faction. It is placed at
        /// the local player, or at the origin when there is none.
        /// </summary>
        private static KillInfo FakeKill(JObject args) => new KillInfo
        {
            Prefab = (string)args["prefab"] ?? "Draugr",
            Name = (string)args["prefab"] ?? "Draugr",
            Level = (int?)args["level"] ?? 60,
            Rank = (int)RankArg(args),
            Boss = (bool?)args["boss"] ?? false,
            Faction = (string)args["faction"] ?? "",
            Position = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero
        };
    }
}
