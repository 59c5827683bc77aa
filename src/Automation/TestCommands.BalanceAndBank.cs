/*
 * Runs automation commands for arena balancing, buffs, weapon lookup, the bank, loot and bag-save
 * migration, and returns each result as an anonymous object. TryHandleBalance and TryHandleBank
 * switch on the command string, read JSON arguments (applying defaults where a key is absent),
 * call into the game systems and return true when they handled the command. Commands that
 * TryHandleBalance does not match pass on to TryHandleCalc, while TryHandleBank returns false for
 * them. MigrateSim builds a synthetic save with MakeSave and migrates it three times to check
 * repeatability. Several bank handlers record gold and MessagesTotal before a call so that
 * MessagesSince reports only the messages that call produced.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Valheim.SettingsGui;
using ValheimMMO.Bank;
using ValheimMMO.InventoryExt;
using ValheimMMO.UI;
using ValheimMMO.Automation;
namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Builds a 40-row inventory, serializes it into a save, and then calls
        /// BagMigration.MigrateSave three times: once on the original, once on its own output, and
        /// once more on the original with the same seed. It returns the first plan, before and
        /// after grid listings, each run's reason, whether the first and third outputs are
        /// byte-identical, and the mail count after each run when deliver is set. It throws outside
        /// a running server.
        /// </summary>
        private static object MigrateSim(string name, bool deliver)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) throw new System.InvalidOperationException("server only");
            Inventory old = new Inventory("old", null, 8, 40);
            // Clones the prefab's item data, caps the stack at the item's maximum stack size, and
            // adds it at (x, y). The optional setup callback tags custom data or the equipped flag
            // before the add.
            void Put(string prefab, int count, int x, int y, System.Action<ItemDrop.ItemData> setup = null)
            {
                GameObject g = ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop.ItemData it = g.GetComponent<ItemDrop>().m_itemData.Clone();
                it.m_dropPrefab = g;
                it.m_stack = System.Math.Min(it.m_shared.m_maxStackSize, count);
                it.m_gridPos = new Vector2i(x, y);
                setup?.Invoke(it);
                old.AddItem(it, it.m_stack, x, y);
            }
            // Index i maps to column i % 8 and row i / 8, so indices 0–31 fill rows 0–3 with
            // stacks of 1 to 32. For example, i = 20 gives 21 stones at (4, 2). Index 9 would land
            // at (1, 1), and a satchel goes there instead of its stone stack.
            for (int i = 0; i < 32; i++)
            {
                if (i == 9) Put("MMO_BagSatchel", 1, 1, 1);
                else Put("Stone", i + 1, i % 8, i / 8);
            }
            // Wood uses the same mapping offset by four rows, filling rows 4–7, for example i = 0
            // gives one wood at (0, 4). Row 8 then holds the tagged bags, the equipped armour, a
            // ring and a weapon set.
            for (int i = 0; i < 32; i++) Put("Wood", i + 1, i % 8, 4 + i / 8);
            Put("MMO_BagPack", 1, 0, 8, i => i.m_customData["ValheimMMO.BagSlot"] = "Bag1");
            Put("MMO_BagPouch", 1, 1, 8, i => i.m_customData["ValheimMMO.BagSlot"] = "Bag2");
            Put("ArmorBronzeChest", 1, 2, 8, i => i.m_equipped = true);
            Put("ArmorBronzeLegs", 1, 3, 8, i => i.m_equipped = true);
            Put("HelmetBronze", 1, 4, 8, i => i.m_equipped = true);
            Put("MMO_Ring", 1, 5, 8, i => i.m_customData["ValheimMMO.JewelrySlot"] = "Ring1");
            Put("SwordBronze", 1, 6, 8, i => i.m_customData["ValheimMMO.WeaponSet"] = "1M");
            Put("ShieldBronzeBuckler", 1, 7, 8, i => i.m_customData["ValheimMMO.WeaponSet"] = "1O");

            // Turns a save blob back into a readable summary, or returns null when the migration
            // produced no bytes. It reads past the header values in the order MakeSave writes them
            // (one int, four floats, a string and one float) so that Inventory.Load starts at the
            // inventory data. It also pulls level, gold, item count and the bag and mail custom
            // entries from SaveSummary.Inspect.
            object Describe(byte[] bytes)
            {
                if (bytes == null) return null;
                Inventory inv = new Inventory("check", null, 8, 40);
                ZPackage pk = new ZPackage(bytes);
                pk.ReadInt();
                pk.ReadSingle();
                pk.ReadSingle();
                pk.ReadSingle();
                pk.ReadSingle();
                pk.ReadString();
                pk.ReadSingle();
                inv.Load(pk);
                ValheimMMO.Server.SaveSummary s = ValheimMMO.Server.SaveSummary.Inspect(bytes);
                s.Custom.TryGetValue("ValheimMMO.Bags", out string bags);
                s.Custom.TryGetValue("ValheimMMO.BagMail", out string mail);
                return new
                {
                    s.Level,
                    s.Gold,
                    s.Items,
                    Bags = bags,
                    Mail = mail,
                    Grid = inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i =>
                    {
                        i.m_customData.TryGetValue("ValheimMMO.BagSlot", out string slot);
                        i.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out string jewel);
                        i.m_customData.TryGetValue("ValheimMMO.WeaponSet", out string set);
                        return new
                        {
                            Prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : "?",
                            i.m_gridPos.x,
                            i.m_gridPos.y,
                            i.m_stack,
                            i.m_equipped,
                            BagSlot = slot,
                            JewelrySlot = jewel,
                            WeaponSet = set
                        };
                    }).ToArray()
                };
            }

            // These custom entries are written after the inventory in the save. Describe reads
            // Level and Gold back through SaveSummary.
            Dictionary<string, string> custom = new Dictionary<string, string>
            {
                ["ValheimMMO.Level"] = "12",
                ["ValheimMMO.Class"] = "warrior",
                ["ValheimMMO.Copper"] = "1234"
            };
            byte[] blob = MakeSave(old, custom);
            // UnityEngine.Random.Range with ints excludes the upper bound, so the seed is between
            // 1 and int.MaxValue − 1. All three migration runs reuse this seed, which is what
            // makes the byte comparison meaningful.
            long seed = UnityEngine.Random.Range(1, int.MaxValue);
            byte[] migrated = BagMigration.MigrateSave(blob, name, seed, deliver, out BagMigration.Plan plan, out string reason);
            // The mail count is read after each run, so comparing MailBefore, MailAfter and
            // MailSecond shows whether a later run sent more mail for the same name.
            int mailed = deliver ? ValheimMMO.Social.MailServer.TestMailOf(name).Count : 0;
            string reason2 = null;
            // Feeds the migrated bytes back in. The second pass runs only when the first pass
            // returned bytes, and its plan is discarded; only its bytes and reason are kept.
            byte[] again = migrated == null ? null : BagMigration.MigrateSave(migrated, name, seed, deliver, out _, out reason2);
            int mailed2 = deliver ? ValheimMMO.Social.MailServer.TestMailOf(name).Count : 0;
            // Determinism: re-running on a fresh copy of the same save rebuilds byte-identical bytes.
            byte[] repeat = BagMigration.MigrateSave(blob, name, seed, deliver, out BagMigration.Plan plan3, out string reason3);
            int mailed3 = deliver ? ValheimMMO.Social.MailServer.TestMailOf(name).Count : 0;

            // Plan-derived fields fall back to 0 or null when MigrateSave gave no plan. Idempotent
            // only records that the second pass returned bytes, and ReasonSecond gives its
            // explanation.
            return new
            {
                Reason = reason,
                Converted = plan?.Converted.ToArray(),
                Refund = plan?.Refund ?? 0L,
                Moved = plan?.Moved ?? 0,
                Overflow = plan?.Overflow.Select(i => new { Prefab = i.m_dropPrefab?.name, i.m_stack }).ToArray(),
                Before = Describe(blob),
                After = Describe(migrated),
                Idempotent = again != null,
                ReasonSecond = reason2,
                ReasonRepeat = reason3,
                Deterministic = repeat != null && migrated != null && repeat.SequenceEqual(migrated),
                RefundSecond = plan3?.Refund ?? 0L,
                MailBefore = mailed,
                MailAfter = mailed2,
                MailSecond = mailed3
            };
        }

        /// <summary>
        /// Writes a player save into a ZPackage in a fixed field order: header values, the
        /// inventory, empty recipe, station and other counts, two strings, two vectors, further
        /// counts, and finally the custom key/value pairs. Describe depends on the header order
        /// written here.
        /// </summary>
        private static byte[] MakeSave(Inventory inv, Dictionary<string, string> custom)
        {
            ZPackage pk = new ZPackage();
            pk.Write(38);
            pk.Write(25f);
            pk.Write(25f);
            pk.Write(50f);
            pk.Write(0f);
            pk.Write("");
            pk.Write(0f);
            inv.Save(pk);
            pk.Write(0); // known recipes
            pk.Write(0); // known stations
            for (int s = 0; s < 5; s++) pk.Write(0);
            pk.Write(0);
            pk.Write("");
            pk.Write("");
            pk.Write(Vector3.one);
            pk.Write(Vector3.one);
            pk.Write(0);
            pk.Write(0);
            pk.Write(2);
            pk.Write(0);
            // Writes the count first and then alternates each key and value, so a reader must
            // consume exactly custom.Count pairs.
            pk.Write(custom.Count);
            foreach (KeyValuePair<string, string> kv in custom)
            {
                pk.Write(kv.Key);
                pk.Write(kv.Value);
            }
            return pk.GetArray();
        }

        /// <summary>
        /// Handles the arena, buff, weapon-table and kept-creature commands. Any other command goes
        /// to TryHandleCalc, whose return value and result become this method's own.
        /// </summary>
        private static bool TryHandleBalance(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "arena_remove":
                    BalanceArena.Remove();
                    result = BalanceArena.Status();
                    return true;
                case "arena_status":
                    result = BalanceArena.Status();
                    return true;
                case "arena_build":
                    // x and z are read without a default, so the command needs them. guard
                    // defaults to true and half defaults to 60.
                    result = BalanceArena.Build((float)args["x"], (float)args["z"],
                        (bool?)args["guard"] ?? true, (float?)args["half"] ?? 60f);
                    return true;
                case "arena_clear":
                    result = new
                    {
                        Cleared = BalanceArena.Clear(null, (UnityEngine.Vector3?)null,
                            (float?)args["radius"] ?? 45f)
                    };
                    return true;
                case "arena_guard":
                    BalanceArena.Guard = (bool?)args["on"] ?? true;
                    result = BalanceArena.Status();
                    return true;
                case "party_buffs":
                {
                    // Uses the given id array, or the three default buffs when ids is not a JSON
                    // array.
                    string[] ids = args["ids"] is JArray arr
                        ? arr.Select(x => (string)x).ToArray()
                        : new[] { "nornsblessing", "runeofmight", "warding" };
                    // Each of the three default buffs is passed to Buffs.Add with 0 before any
                    // offers. Only ids that SharedBuffs reports as shareable are then offered, for
                    // the given number of seconds (default 1800).
                    foreach (string id in new[] { "nornsblessing", "runeofmight", "warding" }) ValheimMMO.Classes.Buffs.Add(id, 0f);
                    foreach (string id in ids) if (ValheimMMO.Classes.SharedBuffs.IsShareable(id)) ValheimMMO.Classes.Buffs.Offer(id, (float?)args["seconds"] ?? 1800f, 1f);
                    ValheimMMO.Stats.StatCalculator.Invalidate();
                    result = new
                    {
                        Active = ValheimMMO.Classes.Buffs.All.Where(kv => kv.Value > Time.time).Select(kv => kv.Key).ToArray()
                    };
                    return true;
                }
                case "arena_keep":
                    // clear set to true empties the set; otherwise the creature found from the
                    // arguments is added.
                    if ((bool?)args["clear"] == true) ArenaKept.Clear();
                    else ArenaKept.Add(FindCreature(args, out _));
                    // Unity objects convert to false once destroyed, so this drops creatures that
                    // no longer exist before the count is reported.
                    ArenaKept.RemoveWhere(k => !k);
                    result = new
                    {
                        Kept = ArenaKept.Count
                    };
                    return true;
                case "class_weapons":
                    result = ClassWeapons((int)args["tier"]);
                    return true;
            }
            return TryHandleCalc(cmd, args, out result);
        }

        /// <summary>
        /// Lists, for the caller's class, the most damaging usable weapon per skill key across
        /// tiers 0 through the given tier. It throws when the player has no class.
        /// </summary>
        private static object ClassWeapons(int tier)
        {
            ValheimMMO.Classes.ClassDef cls = ValheimMMO.Classes.ClassRegistry.Of(Me) ?? throw new System.InvalidOperationException("no class");
            Dictionary<string, KeyValuePair<string, float>> best = new Dictionary<string, KeyValuePair<string, float>>();
            // Highest tier first: a skill found there is not replaced by a lower tier.
            for (int t = tier; t >= 0; t--)
            {
                // Holds the best item per key within one tier only. Merging happens after the tier
                // is scanned, so within a tier the highest damage wins.
                Dictionary<string, KeyValuePair<string, float>> fill = new Dictionary<string, KeyValuePair<string, float>>();
                foreach (string prefab in ValheimMMO.Loot.LootRoller.TierPrefabs(t))
                {
                    ItemDrop.ItemData d = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData;
                    // Skips anything that is not a weapon, plus shields, items the class
                    // proficiency check does not answer with Yes, and the pickaxe, unarmed and
                    // crossbow skills.
                    if (d == null || !d.IsWeapon() || d.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) continue;
                    if (ValheimMMO.Classes.Proficiency.Check(cls, d, true) != ValheimMMO.Classes.Proficiency.Use.Yes) continue;
                    Skills.SkillType st = d.m_shared.m_skillType;
                    if (st == Skills.SkillType.Pickaxes || st == Skills.SkillType.Unarmed || st == Skills.SkillType.Crossbows) continue;
                    // One-handers share a skill with their two-handed forms.
                    bool twoUse = d.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                        || d.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                        || d.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
                    // Two-handed items get a " 2H" suffix so they rank separately from one-handers
                    // of the same skill, for example "Axes 2H" versus "Axes". Bows are excluded
                    // from the suffix, so they stay plain "Bows".
                    string key = st.ToString() + (twoUse && st != Skills.SkillType.Bows ? " 2H" : "");
                    // Damage is compared as the total of GetDamage(1, 0), giving one number per
                    // item.
                    float dmg = d.GetDamage(1, 0).GetTotalDamage();
                    if (!fill.TryGetValue(key, out KeyValuePair<string, float> cur) || dmg > cur.Value) fill[key] = new KeyValuePair<string, float>(prefab, dmg);
                }
                // Because tiers are walked from high to low, a key filled at tier 3 keeps its
                // tier-3 weapon even if a tier-1 item deals more.
                foreach (KeyValuePair<string, KeyValuePair<string, float>> kv in fill) if (!best.ContainsKey(kv.Key)) best[kv.Key] = kv.Value;
            }
            // Orders the output by damage, highest first, and rounds damage only for display.
            return best.OrderByDescending(kv => kv.Value.Value).Select(kv => new { Skill = kv.Key, Item = kv.Value.Key, Damage = System.Math.Round(kv.Value.Value) }).ToArray();
        }

        /// <summary>
        /// Handles bank, item and loot commands against the local player and the bank client and
        /// server. It returns false for unknown commands so the caller can try other handlers.
        /// </summary>
        private static bool TryHandleBank(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "bank_open":
                    BankClient.Open(null);
                    result = new { Opened = true };
                    return true;
                case "bank_close":
                    BankClient.Close();
                    result = new { BankClient.IsOpen };
                    return true;
                case "bank_state":
                    result = BankClient.TestState((int?)args["count"] ?? 15);
                    return true;
                case "bank_store":
                    result = BankMove((string)args["prefab"], (int?)args["count"], true);
                    return true;
                case "bank_withdraw":
                    result = BankMove((string)args["prefab"], (int?)args["count"], false);
                    return true;
                case "bank_buy_row":
                {
                    long before = Currency.Gold.Get(Me);
                    // MessagesSince(at) then returns only the messages that arrived during BuyRow,
                    // alongside the gold before and after.
                    int at = MessagesTotal;
                    BankClient.BuyRow();
                    result = new { GoldBefore = before, GoldAfter = Currency.Gold.Get(Me), Mail = MessagesSince(at) };
                    return true;
                }
                case "bank_deposit":
                {
                    long beforeDep = Currency.Gold.Get(Me);
                    int atDep = MessagesTotal;
                    // amount is cast without a default, so it must be present.
                    bool ok = BankClient.Deposit((long)args["amount"]);
                    result = new { Ok = ok, GoldBefore = beforeDep, GoldAfter = Currency.Gold.Get(Me), Mail = MessagesSince(atDep) };
                    return true;
                }
                case "bank_withdraw_money":
                {
                    int atW = MessagesTotal;
                    bool ok = BankClient.Withdraw((long)args["amount"]);
                    result = new { Ok = ok, Mail = MessagesSince(atW) };
                    return true;
                }
                case "bank_buy_socket":
                {
                    long before = Currency.Gold.Get(Me);
                    int at = MessagesTotal;
                    // With no socket argument it uses the open view's Sockets value, or 0 when no
                    // view exists.
                    BankClient.BuySocket((int?)args["socket"] ?? BankClient.View?.Sockets ?? 0);
                    result = new { GoldBefore = before, GoldAfter = Currency.Gold.Get(Me), Mail = MessagesSince(at) };
                    return true;
                }
                case "bank_put_at":
                {
                    Inventory inv = Me.GetInventory();
                    // Matches the first inventory item whose prefab name equals the argument,
                    // ignoring case, and throws when none matches.
                    ItemDrop.ItemData it = inv.GetAllItems().FirstOrDefault(i =>
                        i.m_dropPrefab != null && string.Equals(i.m_dropPrefab.name, (string)args["prefab"], System.StringComparison.OrdinalIgnoreCase))
                        ?? throw new System.ArgumentException("not in inventory");
                    // The item is unequipped before the drop, with equip effects suppressed.
                    if (it.m_equipped) Me.UnequipItem(it, triggerEquipEffects: false);
                    int at = MessagesTotal;
                    // The count defaults to the whole stack. TestDrop returns a refusal reason,
                    // and BagHolds reports whatever stack remains in the inventory afterwards, or
                    // 0 when the item left it.
                    string why = BankClient.TestDrop(it, inv, (int)args["x"], (int)args["y"], (int?)args["count"] ?? it.m_stack);
                    result = new { Refused = why, BagHolds = inv.ContainsItem(it) ? it.m_stack : 0, Mail = MessagesSince(at) };
                    return true;
                }
                case "bank_socket_take":
                {
                    Inventory bank = BankClient.TestInventory ?? throw new System.InvalidOperationException("the bank window is not open");
                    int socket = (int)args["socket"];
                    // Bags are looked up in row 2 of the bank grid, with the socket number used as
                    // the column.
                    ItemDrop.ItemData bag = bank.GetItemAt(socket, 2) ?? throw new System.ArgumentException("no bag in that socket");
                    string why = BankClient.TestWhyNotTake(bag, Me.GetInventory(), -1, -1);
                    // The move is attempted only when TestWhyNotTake gives no reason. Moved also
                    // requires that the bank no longer holds the bag.
                    if (why == null) Me.GetInventory().MoveItemToThis(bank, bag);
                    result = new { Refused = why, Moved = why == null && !bank.ContainsItem(bag) };
                    return true;
                }
                case "bank_migration":
                {
                    // Accounts are matched by exact name. A missing account is reported as an
                    // Error result while still counting as handled.
                    BankAccount acc = BankServer.All.FirstOrDefault(a => a.Name == (string)args["name"]);
                    if (acc == null) { result = new { Error = "no such bank" }; return true; }
                    bool run = (bool?)args["run"] ?? false;
                    BankBags.MigrationPlan plan = BankServer.PlanFor(acc);
                    // The plan is always computed, but Migrate runs only when run is true, and
                    // short-circuiting skips it otherwise. A null plan is reported as Colliding.
                    bool done = run && BankServer.Migrate(acc);
                    result = new
                    {
                        acc.Name,
                        acc.Layout,
                        Colliding = plan == null,
                        Migrated = done,
                        Plan = plan == null ? null : new
                        {
                            Summary = plan.Summary(),
                            plan.Error,
                            plan.Rows,
                            plan.Sockets,
                            plan.FreeBags,
                            plan.OldSlots,
                            plan.NewSlots,
                            plan.BaseItems,
                            plan.BagItems,
                            plan.Notes,
                            Overflow = plan.Overflow.Select(BankClient.Describe).ToArray()
                        }
                    };
                    return true;
                }
                case "bank_seed_rows":
                {
                    // A missing items array becomes an empty list, and stack defaults to 1. x and
                    // y have no default, and rows defaults to 3.
                    List<BankItem> items = ((JArray)args["items"] ?? new JArray()).Select(j => new BankItem
                    {
                        Prefab = (string)j["prefab"],
                        Stack = (int?)j["stack"] ?? 1,
                        X = (int)j["x"],
                        Y = (int)j["y"]
                    }).ToList();
                    result = new { Done = BankServer.TestSeedRows((string)args["name"], (int?)args["rows"] ?? 3, items) };
                    return true;
                }
                case "bank_seed_bags":
                {
                    string name = (string)args["name"];
                    int sockets = (int?)args["sockets"] ?? 0;
                    // bags is read as an int array of the bag choices, empty when absent. sockets
                    // and fill default to 0.
                    int[] wanted = ((JArray)args["bags"] ?? new JArray()).Select(j => (int)j).ToArray();
                    int fill = (int?)args["fill"] ?? 0;
                    result = new { Done = BankServer.TestSeedBags(name, sockets, wanted, fill) };
                    return true;
                }
                case "item_binding":
                    result = ItemBinding((string)args["prefab"]);
                    return true;
                case "give_rolled":
                    result = GiveRolled(args);
                    return true;
                case "boss_loot":
                {
                    // The loot window's entry count is recorded first so that Skip(before) returns
                    // only the entries this kill added.
                    int before = ValheimMMO.Loot.LootWindow.Entries.Count;
                    ValheimMMO.Progression.KillInfo kill = new ValheimMMO.Progression.KillInfo
                    {
                        Prefab = "Eikthyr",
                        Name = "$enemy_eikthyr",
                        Level = (int?)args["level"] ?? 8,
                        Boss = true,
                        Position = Me.transform.position
                    };
                    // The third argument is true unless discovery is explicitly true.
                    ValheimMMO.Loot.LootRoller.OnCreatureKilled(Me, kill, (bool?)args["discovery"] != true);
                    result = ValheimMMO.Loot.LootWindow.Entries.Skip(before).Select(e => new
                    {
                        Prefab = e.Item.m_dropPrefab != null ? e.Item.m_dropPrefab.name : "",
                        Rarity = ValheimMMO.Loot.LootRoller.GetRarity(e.Item).ToString(),
                        Binding = ValheimMMO.Loot.Binding.Get(e.Item).ToString(),
                        BoundTo = ValheimMMO.Loot.Binding.BoundTo(e.Item)
                    }).ToArray();
                    return true;
                }
                case "item_drop":
                {
                    ItemDrop.ItemData it = Find((string)args["prefab"]) ?? throw new System.ArgumentException("not in inventory");
                    int at = MessagesTotal;
                    // DropItem's return value and whether the item is still owned are reported
                    // separately, together with any messages the drop caused.
                    bool thrown = Me.DropItem(Me.GetInventory(), it, it.m_stack);
                    result = new { Thrown = thrown, StillOwned = Me.GetInventory().ContainsItem(it), Mail = MessagesSince(at) };
                    return true;
                }
                case "chest_store":
                    result = ChestStore((string)args["prefab"]);
                    return true;
                case "loot_clear":
                    // Entries is cleared directly, and Version is incremented alongside it.
                    ValheimMMO.Loot.LootWindow.Entries.Clear();
                    ValheimMMO.Loot.LootWindow.Version++;
                    result = new { Cleared = true };
                    return true;
                case "loot_add":
                {
                    ItemDrop.ItemData item = ValheimMMO.Loot.ItemCodec.NewItem((string)args["prefab"], 1, 1) ?? throw new System.ArgumentException("no such item");
                    // Clamps the count to between 1 and the item's maximum stack. For example, 500
                    // with a maximum of 50 becomes 50, and 0 becomes 1.
                    item.m_stack = System.Math.Max(1, System.Math.Min((int?)args["count"] ?? 1, item.m_shared.m_maxStackSize));
                    ValheimMMO.Loot.LootWindow.Add(item, Me.transform.position + Vector3.up);
                    result = LootList();
                    return true;
                }
                case "loot_list":
                    result = LootList();
                    return true;
                case "loot_take":
                    // "gear" takes only gear; any other value, including none, takes everything.
                    if ((string)args["what"] == "gear") ValheimMMO.Loot.LootWindow.TakeGear();
                    else ValheimMMO.Loot.LootWindow.TakeAll();
                    result = LootList();
                    return true;
                case "bank_raw":
                    // A missing arg is sent as an empty string. The result only echoes the op and
                    // does not wait for any reply.
                    BankClient.TestRequest((string)args["op"], (string)args["arg"] ?? "");
                    result = new { Pending = (string)args["op"] };
                    return true;
                case "bank_server":
                {
                    string name = (string)args["name"];
                    result = new
                    {
                        BankRunning = BankServer.Active,
                        Banks = BankServer.All.Where(a => a.Name == name).Select(a => new
                        {
                            a.Name,
                            a.Rows,
                            Gold = a.Copper,
                            Layout = a.Layout,
                            a.Sockets,
                            BagSlots = BankBags.BagSlots(a.Items),
                            a.Seq,
                            Taken = !string.IsNullOrEmpty(a.Owner),
                            Items = a.Items.Select(BankClient.Describe).ToArray()
                        }).ToArray()
                    };
                    return true;
                }
                case "bank_reset":
                    result = new { Deleted = BankServer.Reset((string)args["name"]) };
                    return true;
            }
            return false;
        }
    }
}
