using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Loot;
using ValheimMMO.Server;
using ValheimMMO.Server.Hub;
using ValheimMMO.Stats;
using ValheimMMO.World;
using ValheimMMO.Social;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // ------------------------------------------------------------ shared.auction test verbs

        /// <summary>sah_*: drive the shared auction's test hooks and handlers, forward ops to the
        /// hub and poll their replies, and inspect server mail and the local auction store.</summary>
        private static bool TryHandleSharedAuction(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "sah_state":
                    result = SharedAuction.State();
                    return true;
                case "sah_fault":
                    // A missing "at" clears the fault point to an empty string.
                    SharedAuction.FaultAt = (string)args["at"] ?? "";
                    result = new { faultAt = SharedAuction.FaultAt };
                    return true;
                case "sah_offline":
                    SharedAuction.SetTestOffline(((bool?)args["on"]).GetValueOrDefault());
                    result = new { offline = SharedAuction.TestOffline, open = SharedAuction.Open };
                    return true;
                case "sah_restart":
                    SharedAuction.TestRestart();
                    result = new { reset = true };
                    return true;
                case "sah_abort_now":
                    result = new { rolledBack = SharedAuction.TestAbortNow() };
                    return true;
                case "sah_as":
                {
                    string as_name = (string)args["name"] ?? throw new System.ArgumentException("{name}");
                    string op = (string)args["op"] ?? throw new System.ArgumentException("{op}");
                    JObject opArgs = new JObject();
                    long sent = 0;
                    System.Collections.Generic.List<string> items = new System.Collections.Generic.List<string>();
                    if (op == "list")
                    {
                        // Defaults give a 12-hour Wood listing at a start bid of 100 with no
                        // buyout.
                        long startBid = (long?)args["startBid"] ?? 100;
                        long buyout = (long?)args["buyout"] ?? 0;
                        int hours = (int?)args["hours"] ?? 12;
                        string prefab = (string)args["prefab"] ?? "Wood";
                        var item = ItemCodec.NewItem(prefab, (int?)args["stack"] ?? 1)
                                   ?? throw new System.ArgumentException("no such item prefab");
                        items.Add(StoredItem.Pack(item));
                        // An explicit deposit lets a test send a wrong amount. Otherwise the
                        // server's own formula is used, so the listing's deposit matches.
                        sent = (long?)args["deposit"] ?? AuctionServer.DepositFor(
                            StoredItem.VendorValueOf(items[0]), hours);
                        opArgs["StartBid"] = startBid;
                        opArgs["Buyout"] = buyout;
                        opArgs["Hours"] = hours;
                    }
                    else
                    {
                        // Non-list ops address an auction by id, defaulting to 0. Only bid and
                        // buyout carry money.
                        opArgs["Id"] = (long?)args["id"] ?? 0;
                        if (op == "bid" || op == "buyout") sent = (long?)args["amount"] ?? 0;
                    }
                    string status = SharedAuction.TestAs(as_name, op, opArgs, sent, items, out string amended);
                    result = new { status, amended, open = SharedAuction.Open };
                    return true;
                }
                case "sah_hub":
                {
                    // Forward the op to the hub and park the reply under a guid the test polls.
                    string ticket = System.Guid.NewGuid().ToString("N");
                    // Parked as null first. sah_result reports a pending ticket and an unknown
                    // ticket alike as not ready.
                    lock (SharedAuctionReplies) SharedAuctionReplies[ticket] = null;
                    HubClient.Call(
                        (string)args["op"] ?? "auction_status",
                        args["body"] as JObject ?? new JObject(),
                        r => { lock (SharedAuctionReplies) SharedAuctionReplies[ticket] = r; },
                        (reason, timedOut) =>
                        {
                            // A hub failure is stored in the same status, currency and note shape
                            // a test reads for any reply, with the status as its number.
                            var r = Reply.FromHubFailure(reason, timedOut);
                            lock (SharedAuctionReplies)
                                SharedAuctionReplies[ticket] = new JObject
                                { ["status"] = (int)r.Status, ["currency"] = r.Currency, ["note"] = r.Body.Note };
                        },
                        20000);
                    result = new { ticket };
                    return true;
                }
                case "sah_result":
                {
                    JObject got;
                    lock (SharedAuctionReplies)
                        SharedAuctionReplies.TryGetValue((string)args["ticket"] ?? "", out got);
                    result = new { ready = got != null, body = got?.ToString(Newtonsoft.Json.Formatting.None) };
                    return true;
                }
                case "sah_mail":
                {
                    string who = (string)args["name"] ?? "";
                    result = new {
                        mails = (MailServer.Store?.Mails ?? new System.Collections.Generic.List<Mail>())
                            .Where(m => WorldSave.SameName(m.To, who))
                            .Select(m => new {
                                id = m.Id, from = m.From, subject = m.Subject, body = m.Body, gold = m.Gold,
                                items = m.Items.Select(i => $"{i.Prefab} x{i.Stack}").ToArray(),
                                system = m.System }).ToArray() };
                    return true;
                }
                case "sah_seed_local":
                {
                    // Put an auction straight into the LOCAL store (server-origin), as if it had been
                    // written by a now-dead instance — the post-outage source for reconciliation.
                    var store = AuctionServer.Store ?? throw new System.InvalidOperationException("no auction store loaded");
                    long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    var item = StoredItem.Describe(StoredItem.Pack(
                                   ItemCodec.NewItem((string)args["prefab"] ?? "Wood",
                                       (int?)args["stack"] ?? 1) ?? throw new System.ArgumentException("no such item prefab")),
                                   out string why, false) ?? throw new System.ArgumentException(why);
                    int hours = (int?)args["hours"] ?? 12;
                    long start = (long?)args["startBid"] ?? 100, buyout = (long?)args["buyout"] ?? 0;
                    // Post-increment hands out the current id and advances the counter the store
                    // will persist.
                    var au = new Auction {
                        Id = store.NextId++,
                        Seller = (string)args["seller"] ?? throw new System.ArgumentException("{seller}"),
                        Item = item, StartBid = start, Buyout = buyout,
                        Bid = (long?)args["bid"] ?? 0, Bidder = (string)args["bidder"],
                        Deposit = AuctionServer.DepositFor(item.Vendor, hours), Hours = hours,
                        Created = now,
                        Expires = (bool?)args["expired"] == true ? now - 60 : now + hours * 3600L };
                    // A bid without a bidder would be an offer from nobody, so it is zeroed.
                    if (au.Bidder == null) au.Bid = 0;
                    store.Auctions.Add(au);
                    // Saved at once so the auction is on disk as the local store's state, not only
                    // in memory.
                    JsonStore.Save(AuctionServer.StorePath, store);
                    result = new { id = au.Id, total = store.Auctions.Count };
                    return true;
                }
                default:
                    return false;
            }
        }

        // ------------------------------------------------------------- shared.chest test verbs

        /// <summary>sc_*: drive the shared-chest client against its open mirror, and inspect or
        /// seed chests on the server.</summary>
        private static bool TryHandleSharedChest(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "sc_state":
                    result = InventoryExt.SharedChestClient.State(Player.m_localPlayer);
                    return true;
                case "sc_take":
                {
                    // MIRROR index from the args, i.e. client reality — sc_state's indexes are the
                    // ASKED chest's and lie once a move is held (the held authority governs).
                    var item = MirrorAt(args);
                    // No amount takes the whole stack.
                    int amount = (int?)args["amount"] ?? item.m_stack;
                    bool took = InventoryExt.SharedChestClient.Take(
                        new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ItemDrop.ItemData, int>>
                            { new System.Collections.Generic.KeyValuePair<ItemDrop.ItemData, int>(item, amount) },
                        new Vector2i((int?)args["bagX"] ?? -1, (int?)args["bagY"] ?? -1),
                        (int?)args["sig"], (int?)args["stack"]);
                    result = new { moved = took };
                    return true;
                }
                case "sc_put":
                {
                    // Match by prefab (state uses the same) into the CHEST that is open.
                    if (!InventoryExt.SharedChestClient.IsOpen)
                        throw new System.InvalidOperationException("no shared chest open");
                    var mine = Find((string)args["prefab"])
                               ?? throw new System.ArgumentException($"no {args["prefab"]} in the bags");
                    var line = new InventoryExt.SharedChestClient.PutLine {
                        Item = mine, Amount = (int?)args["amount"] ?? mine.m_stack,
                        X = (int?)args["x"] ?? -1, Y = (int?)args["y"] ?? -1 };
                    result = new {
                        put = InventoryExt.SharedChestClient.Put(OpenChestId(),
                            new System.Collections.Generic.List<InventoryExt.SharedChestClient.PutLine> { line },
                            false, null) };
                    return true;
                }
                case "sc_move":
                {
                    // Source coordinates fx and fy are read from the mirror. tx and ty are
                    // required: a missing one throws on the int cast.
                    var item = MirrorAt(new JObject { ["x"] = args["fx"], ["y"] = args["fy"] });
                    result = new {
                        moved = InventoryExt.SharedChestClient.MoveInChest(
                            item, (int?)args["amount"] ?? item.m_stack,
                            new Vector2i((int)args["tx"], (int)args["ty"])) };
                    return true;
                }
                case "sc_takeall":
                    result = new { moved = InventoryExt.SharedChestClient.TakeAll() };
                    return true;
                case "sc_stackall":
                    result = new { put = InventoryExt.SharedChestClient.StackAll() };
                    return true;
                case "sc_burst":
                {
                    // Send every queued op of one mutation kind back-to-back in ONE prefix frame —
                    // the only way to produce two requests of the same kind held concurrently,
                    // which the per-kind authority must never let two answers mix across.
                    var replies = new System.Collections.Generic.List<object>();
                    // Each op reuses this handler under its "sc_" name. An unknown op adds a null
                    // reply. A throwing op ends the burst with the earlier ops already sent.
                    var ops = (JArray)args["ops"] ?? new JArray();
                    foreach (var o in ops.OfType<JObject>())
                    {
                        TryHandleSharedChest("sc_" + (string)o["op"], o, out var one);
                        replies.Add(one);
                    }
                    result = new { sent = replies };
                    return true;
                }
                case "sc_client":
                {
                    if (args["holdAcks"] != null) InventoryExt.SharedChestClient.TestHoldAcks = (bool)args["holdAcks"];
                    if (args["rejectAll"] != null) InventoryExt.SharedChestClient.TestRejectAll = (bool)args["rejectAll"];
                    // Held acks are released only on request. The count tells the test how many
                    // were let through.
                    int released = ((bool?)args["release"]).GetValueOrDefault()
                        ? InventoryExt.SharedChestClient.ReleaseHeldAcks() : 0;
                    result = new { holdAcks = InventoryExt.SharedChestClient.TestHoldAcks,
                        rejectAll = InventoryExt.SharedChestClient.TestRejectAll, released };
                    return true;
                }
                case "sc_vanilla":
                {
                    // Drive the game's OWN row handlers (ScrollWith, DropItem's RPC, the cheat-delete
                    // RPCs in UseItem) plus the real deny cases, against the open mirror, and report
                    // what the authentic container ops did TO the mirror — the client-side proof the
                    // stock player rides the shared chest.
                    var mirror = InventoryExt.SharedChestClient.Mirror
                                 ?? throw new System.InvalidOperationException("no shared chest open");
                    var bags = Me.GetInventory();
                    string prefab = (string)args["prefab"];
                    // Before-counts let the result report the net effect. "asked" is the number of
                    // blocks the game's own calls raised here.
                    int blockedBefore = InventoryExt.SharedChestClient.Blocked;
                    int bagCountBefore = bags.CountItems(null, -1, true);
                    int chestCountBefore = mirror.CountItems(null, -1, true);

                    // Actions run against whichever side holds the item — bag-held requirements
                    // (the chest_requirement_cross slice) must pass when granted and hold when denied.
                    var mine = mirror.GetAllItems().FirstOrDefault(i => InventoryExt.SharedChest.PrefabOf(i) == prefab);
                    var theirs = bags.GetAllItems().FirstOrDefault(i => InventoryExt.SharedChest.PrefabOf(i) == prefab);
                    // The chest-side actions run in this order on the same item. Later steps act
                    // on whatever the earlier ones left.
                    if (mine != null)
                    {
                        // ScrollWith = Inventory.MoveItemToThis against the argument container.
                        bags.MoveItemToThis(mirror, mine);                     // chest → bags
                        bags.MoveItemToThis(mirror, mine, 1, 0, 1);           // row stepper: one back
                        bags.MoveAll(mirror);                                 // MoveAll = pairwise + MoveItemToThis

                        // DropItem / UseItem against the mirror: the game's own RPCs, answered locally.
                        Me.DropItem(mirror, mine, 1);
                        Me.UseItem(mirror, mine, true);
                        mirror.RemoveItem(mine);                              // the delete option
                    }
                    // Bag-side actions use the first bag item of the prefab. The clone adds a copy
                    // without taking the bag item away.
                    if (theirs != null)
                    {
                        mirror.MoveItemToThis(bags, theirs);                  // bags → chest
                        mirror.StackAll(bags, false);
                        mirror.AddItem(theirs.Clone());                       // the keep-side clone
                    }

                    result = new {
                        asked = InventoryExt.SharedChestClient.Blocked - blockedBefore,
                        bagUnchanged = bags.CountItems(null, -1, true) == bagCountBefore,
                        chestUnchanged = mirror.CountItems(null, -1, true) == chestCountBefore,
                        acted = new { fromChest = mine != null, fromBags = theirs != null } };
                    return true;
                }
                case "sc_pull":
                {
                    // Fake a client pull sent to the server, which must journal it.
                    var pkg = new ZPackage();
                    var items = (JObject)args["items"] ?? new JObject();
                    // Wire layout is a count, then name and amount pairs in that order. Amounts
                    // must be integers or the cast throws.
                    pkg.Write(items.Count);
                    foreach (var kv in items)
                    {
                        pkg.Write(kv.Key);
                        pkg.Write((int)kv.Value);
                    }
                    ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_ChestPull", pkg);
                    result = new { pulled = items.Count };
                    return true;
                }
                case "sc_server":
                    // Server-only verbs read server-held state, so they refuse to run on a client
                    // or with no network up.
                    if (ZNet.instance == null || !ZNet.instance.IsServer())
                        throw new System.InvalidOperationException("server only");
                    result = InventoryExt.SharedChestServer.State();
                    return true;
                case "sc_journal":
                    if (ZNet.instance == null || !ZNet.instance.IsServer())
                        throw new System.InvalidOperationException("server only");
                    result = InventoryExt.SharedChestJournal.State();
                    return true;
                case "sc_chest":
                    if (ZNet.instance == null || !ZNet.instance.IsServer())
                        throw new System.InvalidOperationException("server only");
                    result = InventoryExt.SharedChestServer.ChestState(ParseZdo((string)args["zdo"]));
                    return true;
                case "sc_fill":
                {
                    // Server-side seeding (spawner loot, the grid swap) shares the client's kind
                    // gate and serial — an unordered server Seed mid-move would reset the mirror.
                    if (ZNet.instance == null || !ZNet.instance.IsServer())
                        throw new System.InvalidOperationException("server only");
                    var target = ParseZdo((string)args["zdo"]);
                    var seeded = new System.Collections.Generic.Dictionary<string, int>();
                    foreach (var kv in (JObject)args["items"] ?? new JObject())
                    {
                        // Each key's value is the total to place. It may span several stacks.
                        int left = (int)kv.Value;
                        // Fill as much as the chest takes as it goes, a stack at a time — the
                        // fittest-spot search is per item, so the loop rescans between stacks.
                        while (left > 0)
                        {
                            var it = ItemCodec.NewItem(kv.Key, 1)
                                     ?? throw new System.ArgumentException("no item '" + kv.Key + "'");
                            // The stack is capped at the prefab's max stack, with a floor of 1.
                            // For 120 at a max of 50 the loop tries 50, 50 and 20.
                            it.m_stack = Mathf.Min(left, Mathf.Max(1, it.m_shared.m_maxStackSize));
                            int filled = InventoryExt.SharedChestServer.TestFill(target, it);
                            // Nothing placed means the chest is full for this item. The rest is
                            // dropped rather than retried forever.
                            if (filled <= 0) break;
                            left -= filled;
                            // seeded records only what was actually placed, so a test can compare
                            // it with what it asked for.
                            seeded[kv.Key] = (seeded.TryGetValue(kv.Key, out var s) ? s : 0) + filled;
                        }
                    }
                    result = new { seeded, state = InventoryExt.SharedChestServer.ChestState(target) };
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>Builds an op's args for the open chest's mirror: a VALUE for put (the client
        /// finds its own copy), the mirror's CURRENT coordinates otherwise — a move changes an
        /// item's address, so coordinates from an earlier sc_state go stale.</summary>
        private static JObject SharedChestArgs(bool put, string prefab)
        {
            // A put sends only the prefab. For anything else this reads live coordinates from the
            // mirror, taking the first matching item.
            if (put) return new JObject { ["prefab"] = prefab };
            var asked = InventoryExt.SharedChestClient.Mirror?.GetAllItems().FirstOrDefault(i =>
                InventoryExt.SharedChest.PrefabOf(i) == prefab)
                ?? throw new System.ArgumentException($"no {prefab} there");
            return new JObject { ["x"] = asked.m_gridPos.x, ["y"] = asked.m_gridPos.y };
        }

        /// <summary>MIRROR item by grid coordinates — the client's reality, never the server's
        /// queryable state (which lies while an op is still being asked).</summary>
        private static ItemDrop.ItemData MirrorAt(JObject args) =>
            (InventoryExt.SharedChestClient.Mirror
                ?? throw new System.InvalidOperationException("no shared chest open"))
                .GetItemAt((int)args["x"], (int)args["y"])
                ?? throw new System.ArgumentException($"nothing at {args["x"]},{args["y"]}");

        /// <summary>The open chest's wire id (ZDO UID), from the container the inventory screen
        /// has open.</summary>
        private static ZDOID OpenChestId() =>
            InventoryExt.SharedChest.ViewOf(
                InventoryGui.instance != null ? CurrentContainer(InventoryGui.instance) : null)?.GetZDO()?.m_uid
                ?? throw new System.InvalidOperationException("no chest open");

        /// <summary>Ability classification for agents: offensive versus support, keyed by display
        /// text, so a harness can assert no support ability targets a mob.</summary>
        private static bool Offensive(AbilityDef a)
        {
            // Only the rank 1 text is read, so wording that changes at higher ranks does not
            // affect the result.
            string t = (a.TextFor(1) ?? "").ToLowerInvariant();
            bool strikes = t.Contains("damage") || t.Contains("strike") || t.Contains("bleed")
                || t.Contains("burn") || t.Contains("poison") || t.Contains("explode")
                || t.Contains("summon") || t.Contains("attack");
            bool supports = t.Contains("heal") || t.Contains("absorb") || t.Contains("resurrect")
                || t.Contains("restore") || t.Contains("taunt") || t.Contains("attack you");
            // A text that both strikes and supports counts as offensive only when it also says it
            // deals damage. "Enemies attack you" sets both flags, since "attack you" contains
            // "attack", so a taunt reads as support. Empty or missing text is never offensive.
            return strikes && (!supports || t.Contains("deal") || t.Contains("damage to"));
        }

        // ---- arena sim: observation seams (zero effect outside a run)

        /// <summary>The worn wand, when the class wields elemental magic and nothing blocks the
        /// wand; otherwise null.</summary>
        internal static ItemDrop.ItemData SimWand(Player p, ClassDef cls)
        {
            var wand = Wands.Worn(p);
            // No wand, no class, or a wand block all yield null before the class's weapon skills
            // are consulted.
            if (wand == null || cls == null || CasterWeapons.WandBlocked(p) != null) return null;
            return cls.Weapons.Contains(global::Skills.SkillType.ElementalMagic) ? wand : null;
        }

        /// <summary>Characters the sim still guards — its pack while a run is live, plus the
        /// arena's kept characters.</summary>
        internal static bool SimKeeps(Character c) =>
            (_sim != null && _sim.Result == null && _sim.Pack.Contains(c)) || ArenaKept.Contains(c);

        /// <summary>The serial guard full-healed the player: count what that healing hid. The
        /// refill is a reset to FULL, so the raw tally would read as the player never being hurt —
        /// add the harm the refill erased and the count of restores.</summary>
        internal static void SimGuardRefill(float refill, float overflow)
        {
            // A null Result means a run is live; outside a run this must not touch the tallies.
            if (_sim == null || _sim.Result != null) return;
            // Raising the remembered health by the refill keeps the jump back to full from being
            // read against the next health sample.
            _sim.LastPlayerHealth += refill;
            _sim.PlayerDamageTaken += overflow;
            _sim.GuardOverflow += overflow;
            _sim.GuardSaves++;
        }

        /// <summary>Many sim swings land in the same frame, so real pickups spam; freeze the toggle
        /// for the run (restored verbatim on cleanup).</summary>
        private static void PauseAutoPickup(bool pause)
        {
            var field = Traverse.Create(typeof(Player)).Field("m_enableAutoPickup");
            // The nullable field doubles as the "paused" flag: a second pause keeps the original
            // value instead of saving the forced false, and an unpause without an earlier pause
            // changes nothing.
            if (pause && !_autoPickupBefore.HasValue)
            {
                _autoPickupBefore = field.GetValue<bool>();
                field.SetValue(false);
            }
            else if (!pause && _autoPickupBefore.HasValue)
            {
                field.SetValue(_autoPickupBefore.Value);
                _autoPickupBefore = null;
            }
        }

        /// <summary>Every class with the numbers an agent needs to design a test, spread by spread
        /// and ability by ability so a growth formula or a minimum can be checked without the UI.</summary>
        private static object ClassInfo()
        {
            return ClassRegistry.Classes.Values.Select(c => new
            {
                id = c.Id, name = c.Name, roles = c.Roles,
                resource = ClassResource.Name(c.Resource),
                damageScale = c.DamageScale,
                weapons = c.Weapons.Select(w => w.ToString()).ToArray(),
                shields = c.Shields,
                baseStats = System.Enum.GetValues(typeof(StatType)).Cast<StatType>()
                    .ToDictionary(s => s.ToString(), s => c.BaseStats?[s] ?? 0f),
                growthStats = System.Enum.GetValues(typeof(StatType)).Cast<StatType>()
                    .ToDictionary(s => s.ToString(), s => c.GrowthStats?[s] ?? 0f),
                abilities = c.Abilities.Select(a => new { a.Name, a.RankLevels, a.Cooldown,
                    a.ResourceCost, a.ResourceGain, text = a.TextFor(1), offensive = Offensive(a) }).ToArray()
            }).ToArray();
        }

        // ---- gear-fixture verbs

        /// <summary>Rolls the fixture gear set for the local player. A passed seed makes the roll
        /// reproducible and suppresses weapon element rolls while it runs.</summary>
        private static object GearSet(int tier, string rarityName, string focusName = null,
            int? seed = null, bool average = false, JObject extra = null)
        {
            // Captured before reseeding so that resolving the local player cannot draw from the
            // seeded sequence.
            var me = Me;
            // A passed seed gives a reproducible roll; the game's RNG state is restored afterwards
            // so rolls elsewhere are unaffected.
            var saved = UnityEngine.Random.state;
            if (seed.HasValue) UnityEngine.Random.InitState(seed.Value);
            // Element rolls are off only while a seed is in force, and the finally block always
            // switches them back off, even when the roll throws.
            WeaponElements.Suppress = seed.HasValue;
            try { return GearSetRolled(me, tier, rarityName, focusName, average, extra ?? new JObject()); }
            finally
            {
                if (seed.HasValue) UnityEngine.Random.state = saved;
                WeaponElements.Suppress = false;
            }
        }

        /// <summary>The per-copy average roll for a pinned-rarity item: stamps rarity, tier, role
        /// and the averaged stat amounts into the item's custom data.</summary>
        public static void AverageRarity(ItemDrop.ItemData item, Rarity rarity, int tier,
            ItemRole role, StatFocus focus)
        {
            item.m_customData["ValheimMMO.Rarity"] = ((int)rarity).ToString();
            item.m_customData["ValheimMMO.Tier"] = tier.ToString();
            item.m_customData["ValheimMMO.AverageGear"] = "1";
            // Non-common items get (int)rarity + 1 stat slots: the main stat plus (int)rarity
            // minors. Common stamps rarity, tier and the average flag and writes no role or stats.
            int minor = rarity == Rarity.Common ? 0 : (int)rarity + 1;
            if (minor == 0) return;
            // Caster gear always rolls as a caster; other weapons take the role of their skill.
            if (CasterWeapons.IsCasterGear(item)) role = ItemRole.Caster;
            else if (item.IsWeapon()) role = ItemRoles.RoleOfSkill(item.m_shared.m_skillType);
            item.m_customData["ValheimMMO.Role"] = role.ToString();
            StatType main = ItemRoles.MainStat(role, focus);

            var pool = LootRoller.SecondaryPool(item);
            var secondaries = pool.Where(x => x != main).ToList();
            var picked = new System.Collections.Generic.List<StatType>();
            // Focus stats are reserved before anything else. Armor is added even when the
            // secondary pool lacks it.
            if (focus == StatFocus.Defense) picked.Add(StatType.Armor);
            if (focus == StatFocus.Healing)
            {
                secondaries.RemoveAll(x => x == StatType.Hit || x == StatType.DamagePct);
                picked.Add(StatType.Mastery);
                picked.Add(StatType.Haste);
            }
            // Reserved stats leave the spread list before Take trims them, so a trimmed focus stat
            // gets no share either.
            secondaries.RemoveAll(picked.Contains);
            int minors = minor - 1;
            // With one minor slot, healing focus keeps Mastery and drops Haste.
            picked = picked.Take(minors).ToList();

            // The budget's level rises by two per rarity step. A tier at level 10 with rarity 2
            // rolls at level 14.
            float budget = LootRoller.Budget(Zones.ItemLevelForTier(tier) + 2 * (int)rarity, item);
            var amounts = new System.Collections.Generic.Dictionary<StatType, float>
            { [main] = budget * 0.4f / LootRoller.StatCost(main) };
            // When minors is 0, picked is empty, so this loop never divides by it.
            foreach (var p in picked) amounts[p] = budget * 0.6f / minors / LootRoller.StatCost(p);
            // Unreserved slots are spread over every remaining secondary rather than picking some,
            // which gives the average of a random pick. With a 2-slot split, Armor reserved and 4
            // secondaries left, each secondary gets 0.6 × budget / 2 × 1/4, divided by its cost.
            int seedPlaces = UnityEngine.Mathf.Max(0, minors - picked.Count);
            if (seedPlaces > 0 && secondaries.Count > 0)
                foreach (var p in secondaries)
                    amounts[p] = budget * 0.6f / minors
                        * UnityEngine.Mathf.Min(1f, (float)seedPlaces / secondaries.Count)
                        / LootRoller.StatCost(p);
            foreach (var kv in amounts)
                item.m_customData["ValheimMMO.Stat." + kv.Key] = kv.Value.ToString("0.###",
                    System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
