/*
 * A test-command handler for spell-casting named items, driven by a command string and JSON
 * arguments. TryHandleSpellTrinkets switches on the command and runs one of several routines.
 * These read the spell catalogue, give, equip or fire an item on the local player, fake hits,
 * reset spell state, sample drop rolls, or run the retired-staff migration on a synthetic save.
 * Most cases snapshot static state from SpellTrinkets, Specials, ClassResource and Combat before
 * and after a call, so the result reports what changed. SpellMigrateSim builds its own inventory
 * and save, runs StaffMigration.MigrateSave three times, and compares the outputs byte for byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using ValheimMMO.Classes;
using ValheimMMO.Loot;
using ValheimMMO.Automation;
using ValheimMMO.Progression;
using ValheimMMO.Stats;
using ValheimMMO.UI;
using ValheimMMO.Pvp;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Social;
using ValheimMMO.Server;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Button = UnityEngine.UI.Button;
using Scrollbar = UnityEngine.UI.Scrollbar;
using Slider = UnityEngine.UI.Slider;
using Image = UnityEngine.UI.Image;
using RectTransform = UnityEngine.RectTransform;
using Color = UnityEngine.Color;
using Sprite = UnityEngine.Sprite;
using Text = TMPro.TMP_Text;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        ////================================================================////
        /// Spell trinkets                                                      ////
        ////================================================================////

        static bool TryHandleSpellTrinkets(string cmd, Newtonsoft.Json.Linq.JObject args, out object result)
        {
            // The out parameter is assigned before the switch so the default case can return false
            // with a null result; each handled case returns true, and failures surface as thrown
            // exceptions rather than as false.
            result = null;
            switch (cmd)
            {
                // Every named item whose on-use casts a spell, the retired staffs, the echo staff check and the
                // catalogue's problems.
                case "spell_info":
                {
                    // These five class ids feed both the retired-staff rows and the per-class
                    // proficiency cells of the echo check.
                    var classes = new[] { "warrior", "ranger", "runeguard", "volva", "stormcaller" };
                    // The catalogue keeps only named items whose OnUse key resolves to an entry
                    // with a Spell. active is true only when ObjectDB exists and holds the item's
                    // prefab, because a missing ObjectDB makes the lookup null.
                    result = new
                    {
                        spells = SpellTrinkets.All,
                        catalogue = NamedItems.All.Where(d => d.OnUse != null && Specials.FindOnUse(d.OnUse)?.Spell != null)
                            .Select(d =>
                            {
                                // This needs no null check: the Where filter above already
                                // required FindOnUse(d.OnUse) to return an entry with a non-null
                                // Spell.
                                Specials.OnUse o = Specials.FindOnUse(d.OnUse);
                                return new
                                {
                                    id = d.Id, name = d.Name, tier = d.Tier, rarity = d.Rarity.ToString(),
                                    role = d.Role.ToString(), classId = d.ClassId, kind = d.Kind, @base = d.Base,
                                    stats = d.Stats.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value),
                                    onUse = d.OnUse, spell = o.Spell, mana = o.Mana, cooldown = o.Cooldown,
                                    duration = o.Duration, gcd = o.Gcd, text = o.Text,
                                    active = ObjectDB.instance?.GetItemPrefab(QuestRewards.PrefabName(d)) != null,
                                    sources = d.Sources.Select(s => new { s.Type, s.Id, s.Chance }).ToArray(),
                                };
                            }).ToArray(),
                        staves = StaffMigration.Retired.Select(kv => StaffRow(kv, classes)).ToArray(),
                        echo = EchoSpike(classes),
                        problems = NamedItems.Problems().ToArray(),
                        staffMail = "ValheimMMO.StaffMail",
                        staffMailLog = StaffMigration.Log.ToArray(),
                    };
                    return true;
                }

                // Give one by key and put it on a jewellery slot. args.id => required; args.slot (default
                // Trinket1) or "none" to leave it in the bags. Returns whether it fit and what landed where.
                case "spell_give":
                {
                    // An id that NamedItems.Get does not resolve throws, and so does a definition
                    // that QuestRewards.Create cannot turn into an item.
                    QuestRewards.Def def = NamedItems.Get((string)args["id"]) ?? throw new ArgumentException("no such named item");
                    ItemDrop.ItemData make =
                        QuestRewards.Create(def, 0) ?? throw new InvalidOperationException("could not create it (prefab missing?)");
                    // AddItem reports whether the item fit in the bags; when it did not, no equip
                    // is attempted and fit comes back false.
                    bool inBags = Me.GetInventory().AddItem(make);
                    // Without args.slot the item goes to Trinket1; the literal "none" leaves it
                    // unequipped in the bags.
                    string slot = (string)args["slot"] ?? "Trinket1";
                    if (inBags && slot != "none")
                    {
                        // Enum.Parse is case-sensitive and throws for a name that is not a
                        // GearSlot member. Stats are invalidated after the equip so the next read
                        // recomputes them with the new piece.
                        CharacterMenu.Equip(Me, (GearSlot)Enum.Parse(typeof(GearSlot), slot), make);
                        StatCalculator.Invalidate();
                    }
                    // equipped and slot are read back from the item itself after the equip, so
                    // they show what actually happened. The slot is the JewelrySlot custom-data
                    // tag, or null when the item carries none.
                    result = new
                    {
                        fit = inBags, equipped = LootRoller.IsJewelryEquipped(make),
                        slot = make.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out string gs) ? gs : null,
                        name = def.Name,
                    };
                    return true;
                }

                // Fire one on-use from the bags. args.id => a named item id, or args.slot => the piece in that
                // slot when the id is omitted. Returns the messages sent since a mark, the resource, the
                // cooldown and GCD remaining.
                case "spell_use":
                {
                    string id = (string)args["id"];
                    // With an id, the first bag item whose named definition has that id wins.
                    // Otherwise the first item tagged with the requested jewellery slot (default
                    // Trinket1) that also has an on-use is taken. No match throws.
                    ItemDrop.ItemData item = Me.GetInventory().GetAllItems().FirstOrDefault(i => id != null
                        ? NamedItems.DefOf(i)?.Id == id
                        : i.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out string sl) && sl == ((string)args["slot"] ?? "Trinket1") &&
                          Specials.HasOnUse(i)) ?? throw new ArgumentException("not in the bags");
                    // Snapshots of the message count, resource, absorb and summon count are taken
                    // before the use, so the result can report each one's before and after values.
                    int mark = MessagesTotal;
                    float res = ClassResource.Current;
                    float abs = Combat.AbsorbLeft;
                    int summons = SpellTrinkets.SummonCount;
                    // LastSpell is cleared first so that fired is true only if this use set it,
                    // not an earlier cast.
                    SpellTrinkets.LastSpell = null;
                    Specials.UseOnUse(Me, item);
                    // The OnUse key is read from the item's custom data after the use; when it is
                    // absent, an empty key is passed to OnUseCooldown.
                    string onUse = item.m_customData.TryGetValue("ValheimMMO.OnUse", out string o) ? o : null;
                    // spent is the resource drop rounded to one decimal. For example, 100 before
                    // and 70 after gives 30; a resource gained during the use shows as a negative
                    // spent.
                    result = new
                    {
                        sent = MessagesSince(mark), onUse,
                        fired = SpellTrinkets.LastSpell != null, spell = SpellTrinkets.LastSpell,
                        refused = SpellTrinkets.LastRefusal,
                        type = ClassResource.Type.ToString(), resBefore = res, resAfter = ClassResource.Current,
                        spent = Math.Round(res - ClassResource.Current, 1),
                        absorbBefore = Math.Round(abs, 1), absorbAfter = Math.Round(Combat.AbsorbLeft, 1),
                        allies = SpellTrinkets.LastAllies, summonsBefore = summons, summonsAfter = SpellTrinkets.SummonCount,
                        vengeance = SpellTrinkets.VengeanceActive, vengeanceArmed = SpellTrinkets.LastVengeance,
                        cooldown = Math.Round(Specials.OnUseCooldown(onUse ?? ""), 1),
                        cooldownFrac = Math.Round(Specials.OnUseCooldownFraction(item), 3),
                        gcd = Math.Round(AbilityRunner.GlobalCooldownRemaining, 2),
                        combatLevel = LevelSync.CombatLevel(Me),
                    };
                    return true;
                }

                // Two fake melee hits on the local player from the nearest creature. args => none. Returns
                // whether Vengeance is active and the bolts fired.
                case "spell_struck":
                {
                    // The attacker is the nearest living non-player character within 25 units of
                    // the local player; with none in range the command throws.
                    Character from = Character.GetAllCharacters()
                        .Where(c => c != null && !c.IsPlayer() && !c.IsDead() &&
                            Vector3.Distance(c.transform.position, Me.transform.position) < 25f)
                        .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position)).FirstOrDefault() ??
                        throw new InvalidOperationException("no creature near");
                    // Bolts are reported as the rise in VengeanceBolts across the two hits, not as
                    // its absolute value.
                    int before = SpellTrinkets.VengeanceBolts;
                    // Each pass builds a fresh HitData of 10 slash damage from the chosen creature
                    // and hands it straight to Specials.OnDamageTaken, so that handler sees two
                    // separate hits from one attacker.
                    for (int n = 0; n < 2; n++)
                    {
                        HitData hit = new HitData();
                        hit.m_damage.m_slash = 10f;
                        hit.SetAttacker(from);
                        Specials.OnDamageTaken(Me, hit);
                    }
                    result = new { active = SpellTrinkets.VengeanceActive, bolts = SpellTrinkets.VengeanceBolts - before, from = from.name };
                    return true;
                }

                // Everything the spell layer remembers: cooldowns, the pools, the log, the GCD, and the BG/duel gates.
                case "spell_state":
                    // cds covers only extra on-uses that carry a Spell, keyed by Id, with each
                    // cooldown rounded to one decimal; ToDictionary throws if two such entries
                    // share an Id.
                    result = new
                    {
                        type = ClassResource.Type.ToString(), res = ClassResource.Current, max = ClassResource.Max,
                        absorb = Math.Round(Combat.AbsorbLeft, 1), summons = SpellTrinkets.SummonCount,
                        gcd = Math.Round(AbilityRunner.GlobalCooldownRemaining, 2),
                        log = SpellTrinkets.Log.ToArray(), refusal = SpellTrinkets.LastRefusal,
                        inBg = BgClient.InArena, inDuel = DuelClient.InDuel(Me),
                        cds = Specials.ExtraOnUses.Where(u => u.Spell != null)
                            .ToDictionary(u => u.Id, u => Math.Round(Specials.OnUseCooldown(u.Id), 1)),
                    };
                    return true;

                // Set the class resource.
                //   args.value => the pool value to set (default the maximum), clamped to the pool
                case "spell_mana":
                {
                    // A missing value token casts to null and falls back to the maximum. The clamp
                    // keeps the pool in range: with a maximum of 120, a value of 500 sets 120 and
                    // -5 sets 0.
                    float? v = (float?)args["value"];
                    ClassResource.Current = Mathf.Clamp(v ?? ClassResource.Max, 0f, ClassResource.Max);
                    result = new { type = ClassResource.Type.ToString(), current = ClassResource.Current, max = ClassResource.Max };
                    return true;
                }
                // Reset the spell state: cooldowns, summons, the absorb and the log. With `remove` it also
                // unequips every item whose on-use casts a spell and takes it out of the bags.
                case "spell_reset":
                {
                    // The reset runs in this order: cooldowns, summons, the absorb, then the log.
                    Specials.ResetOnUseCooldowns();
                    SpellTrinkets.DismissSummons();
                    // The absorb reset is done by adding a zero amount with zero duration.
                    Combat.AddAbsorb(0f, 0f);
                    SpellTrinkets.Log.Clear();
                    int removed = 0;
                    // The matching items are copied with ToList before the loop because the loop
                    // removes them from the same inventory. An item without a slot tag is
                    // unequipped from Trinket1, and removed counts items taken out, reported as
                    // swapped.
                    if ((bool?)args["remove"] == true)
                        foreach (var it in Me.GetInventory().GetAllItems()
                            .Where(i => Specials.FindOnUse(i.m_customData.TryGetValue("ValheimMMO.OnUse", out string o) ? o : "")?.Spell != null)
                            .ToList())
                        {
                            CharacterMenu.Unequip(Me, (GearSlot)Enum.Parse(typeof(GearSlot),
                                it.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out string s) ? s : "Trinket1"));
                            Me.GetInventory().RemoveItem(it);
                            removed++;
                        }
                    result = new { ok = true, swapped = removed };
                    return true;
                }

                // The drop draw, repeated without a creature or a player: NamedItems.Roll again and again.
                // Returns the counts and each spell item's chance.
                //   args: type (default boss), id (default Mistlands),
                //         [n] = draws (default 20000), classes = ["warrior", ...] (optional mask)
                case "spell_drops":
                {
                    // Without arguments the draw uses type "boss" and id "Mistlands".
                    string type = (string)args["type"] ?? "boss", id = (string)args["id"] ?? "Mistlands";
                    // The draw count is clamped to 100..200000, so n = 50 runs 100 draws and n =
                    // 1000000 runs 200000.
                    int draws = Mathf.Clamp((int?)args["n"] ?? 20000, 100, 200_000);
                    // Only a JSON array becomes a class mask; any other value or none passes null
                    // to Roll.
                    string[] classes = args["classes"] is Newtonsoft.Json.Linq.JArray ja ? ja.Select(t => (string)t).ToArray() : null;
                    var counts = new Dictionary<string, int>();
                    int any = 0;
                    for (int n = 0; n < draws; n++)
                    {
                        // A draw that yields no named item gives a null key; it counts toward
                        // draws but not toward anyDrops or counts.
                        string key = NamedItems.DefOf(NamedItems.Roll(type, id, classes, 0, 1f))?.Id;
                        if (key != null)
                        {
                            any++;
                            // Counts are kept per named id, starting at 1 the first time an id
                            // appears.
                            counts[key] = counts.TryGetValue(key, out int c) ? c + 1 : 1;
                        }
                    }
                    // chance holds ChanceOf for every spell item under the same type and id, so it
                    // can be set against counts divided by draws. For example, 40 hits in 20000
                    // draws is 0.002.
                    result = new
                    {
                        type, id, draws, anyDrops = any, dropScale = NamedItems.DropScale, counts,
                        chance = NamedItems.All.Where(d => Specials.FindOnUse(d.OnUse ?? "")?.Spell != null)
                            .ToDictionary(d => d.Id, d => NamedItems.ChanceOf(d, type, id)),
                    };
                    return true;
                }

                // ---- the retired staffs' mail --------------------------------------------------------------
                // `name` => the receiving character (default ~staffstest); `deliver` (default false) actually
                // sends the mail; `full` (default false) fills the inventory first.
                case "spell_migrate_sim":
                {
                    // The mailbox name defaults to ~staffstest; delivering mail and pre-filling
                    // the inventory are both off unless asked for.
                    string name = (string)args["name"] ?? "~staffstest";
                    bool deliver = (bool?)args["deliver"] ?? false;
                    bool full = (bool?)args["full"] ?? false;
                    result = SpellMigrateSim(name, deliver, full);
                    return true;
                }

                // Every retired staff packed and unpacked again: what it unpacks as, its named id, and what the
                // stored form describes.
                case "spell_remap":
                {
                    // Each retired staff key becomes a one-item stack that is packed and unpacked
                    // again. A staff that NewItem cannot create yields a row with all nulls.
                    // migrated is the prefab the round trip produced, and describedAs is what
                    // Describe reads from the packed string without unpacking it.
                    result = StaffMigration.Retired.Keys.Select(staff =>
                    {
                        ItemDrop.ItemData d = ItemCodec.NewItem(staff, 1, 1);
                        if (d == null) return new { staff, migrated = (string)null, id = (string)null, describedAs = (string)null };
                        string data = StoredItem.Pack(d);
                        ItemDrop.ItemData back = StoredItem.Unpack(data);
                        return new
                        {
                            staff, migrated = back?.m_dropPrefab?.name, id = NamedItems.DefOf(back)?.Id,
                            describedAs = StoredItem.Describe(data, out string _, false)?.Prefab,
                        };
                    }).ToArray();
                    return true;
                }

                // StaffMigration.ScanText on a probe JSON, with the staff (args.staff, default StaffShield) and
                // without it.
                case "spell_census_scan":
                {
                    // Two probes are built from packed items: one holds the chosen staff plus a
                    // bronze sword along with a 30-character id field, and one holds only the
                    // sword. The two scans can then be compared.
                    string staffData = StoredItem.Pack(ItemCodec.NewItem((string)args["staff"] ?? "StaffShield", 1, 1));
                    string swordData = StoredItem.Pack(ItemCodec.NewItem("SwordBronze", 1, 1));
                    result = new
                    {
                        withStaff = StaffMigration.ScanText("{\"items\":[{\"data\":\"" + staffData + "\"},{\"data\":\"" + swordData +
                            "\"}],\"id\":\"" + new string('A', 30) + "\"}"),
                        withoutStaff = StaffMigration.ScanText("{\"items\":[{\"data\":\"" + swordData + "\"}]}"),
                    };
                    return true;
                }

                // A fresh census is polled only when args.fresh is true.
                case "staff_census":
                    result = StaffCensus.Poll((bool?)args["fresh"] ?? false);
                    return true;

                default: return false;
            }
        }

        /// <summary>
        /// Reports on the StaffOrbofAhri prefab: whether ObjectDB holds it, whether StaffMigration
        /// counts it as retired, which of tiers 0 to 7 list it in their prefabs, whether its item
        /// data counts as a casting staff, and each class's proficiency check against it. When the
        /// prefab or its ItemDrop is missing, castable is false and classCells is null.
        /// </summary>
        static object EchoSpike(string[] classes)
        {
            GameObject ahri = ObjectDB.instance?.GetItemPrefab("StaffOrbofAhri");
            ItemDrop.ItemData src = ahri?.GetComponent<ItemDrop>()?.m_itemData;
            // Present, not retired, castable, the tiers whose pools hold it, and each class's proficiency check.
            return new
            {
                present = ahri != null, retired = StaffMigration.IsRetired("StaffOrbofAhri"),
                tiers = Enumerable.Range(0, 8)
                    .Where(t => LootRoller.TierPrefabs(t).Contains("StaffOrbofAhri")).ToArray(),
                castable = src != null && CasterWeapons.IsCastingStaff(src),
                classCells = src == null ? null : classes.ToDictionary(c => c,
                    c => Proficiency.Check(ClassRegistry.Get(c), src, true).ToString()),
            };
        }

        /// <summary>
        /// Builds an 8x40 inventory holding a bronze sword, retired staffs, a fire staff and
        /// optionally filler stones, then saves it with level, class and copper data. MigrateSave
        /// runs on that save, again on its own output, and once more on the original with the same
        /// salt. The result holds anti-cheat audits, rare and epic counts, the plan, decoded bags,
        /// mailbox counts and a byte comparison of the first and third outputs.
        /// </summary>
        static object SpellMigrateSim(string name, bool deliver, bool full)
        {
            // Items are made from ObjectDB prefabs, so the simulation cannot run before ObjectDB
            // exists.
            if (ObjectDB.instance == null) throw new InvalidOperationException("no ObjectDB");
            // A fresh inventory: a plain item and retired staffs. With `full` the first four rows are filled
            // with stones.
            var inv = new Inventory("old", null, 8, 40);
            // A local helper that creates an item with the given stack, applies the optional tag
            // to its custom data before placing it, and adds it at an explicit grid cell.
            ItemDrop.ItemData A(string prefab, int stack, int x, int y, Action<ItemDrop.ItemData> tag = null)
            {
                ItemDrop.ItemData d = ItemCodec.NewItem(prefab, 1, stack);
                tag?.Invoke(d);
                inv.AddItem(d, x, y);
                return d;
            }
            A("SwordBronze", 1, 0, 0); // the control
            // With full, n from 0 to 31 maps to cell (n % 8, n / 8), covering rows 0 to 3 and
            // skipping occupied cells such as the sword's (0,0). Each stone's stack is n + 1, so n
            // = 9 puts a stack of 10 at (1,1).
            if (full) for (int n = 0; n < 32; n++)
                { if (inv.GetItemAt(n % 8, n / 8) == null) A("Stone", n + 1, n % 8, n / 8); }
            // Retired prefabs: the first four in row 0 (or only the first, tagged, when full), then two more and
            // a fire staff with WeaponSet tags.
            var retired = StaffMigration.Retired.Keys.ToArray();
            // Six retired keys are required because indices 0 to 5 are placed below; which staffs
            // are used follows the order of Retired.Keys.
            if (retired.Length < 6) throw new InvalidOperationException(retired.Length + " retired staffs; the sim needs 6");
            // Without full, retired[0..3] go to cells 1 to 4 of row 0. With full, row 0 is taken
            // by stones, so only retired[0] is placed, at (1,17) with a 1M WeaponSet tag.
            if (!full) for (int n = 0; n < 4; n++) A(retired[n], 1, 1 + n, 0);
            else A(retired[0], 1, 1, 17, it => it.m_customData["ValheimMMO.WeaponSet"] = "1M");
            // Row 17 holds the WeaponSet-tagged items: two more retired staffs tagged 1M and 2M,
            // then a non-retired fire staff tagged 2O.
            A(retired[4], 1, 0, 17, it => it.m_customData["ValheimMMO.WeaponSet"] = "1M");
            A(retired[5], 1, 2, 17, it => it.m_customData["ValheimMMO.WeaponSet"] = "2M");
            A("StaffFireball", 1, 3, 17, it => it.m_customData["ValheimMMO.WeaponSet"] = "2O");

            // Decodes a save blob into a throwaway inventory for display. The reads must consume
            // exactly the fields that precede the inventory in the blob, in this order, or Load
            // starts at the wrong offset. Items are listed by row, then column.
            object Describe(byte[] blob)
            {
                // A null blob, such as a migration that returned nothing, describes as null.
                if (blob == null) return null;
                var fresh = new Inventory("check", null, 8, 40);
                var pack = new ZPackage(blob);
                pack.ReadInt(); pack.ReadSingle(); pack.ReadSingle(); pack.ReadSingle(); pack.ReadSingle();
                pack.ReadString(); pack.ReadSingle();
                fresh.Load(pack);
                SaveSummary inspected = SaveSummary.Inspect(blob);
                return new
                {
                    level = inspected.Level, gold = inspected.Gold, items = inspected.Items, classId = inspected.ClassId,
                    mail = inspected.Custom.TryGetValue("ValheimMMO.StaffMail", out string mailTag) ? mailTag : null,
                    bag = fresh.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => new
                    {
                        prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : "?", i.m_gridPos.x, i.m_gridPos.y,
                        i.m_stack, id = NamedItems.DefOf(i)?.Id, rarity = LootRoller.GetRarity(i).ToString(),
                        budget = Reforge.BudgetProblem(i, false), binding = Binding.Get(i).ToString(),
                        set = i.m_customData.TryGetValue("ValheimMMO.WeaponSet", out string s) ? s : null,
                    }).ToArray(),
                };
            }

            // The seed custom data gives the save level 12, class volva and 777 copper, so the
            // audits see non-default values.
            var seed = new Dictionary<string, string> { { "ValheimMMO.Level", "12" },
                { "ValheimMMO.Class", "volva" }, { "ValheimMMO.Copper", "777" } };
            byte[] save = MakeSave(inv, seed);
            // UnityEngine.Random.Range with integers excludes the maximum, so the salt lies in
            // 1..int.MaxValue-1. The same salt is passed to all three runs so their outputs can be
            // compared.
            long saltSeed = UnityEngine.Random.Range(1, int.MaxValue);

            // The migration, then again on its own output, then again on the original save.
            SaveSummary sent = SaveSummary.Inspect(save);
            // A null result is carried through: the second run is skipped, got stays null and both
            // audits read "no migrated save".
            byte[] migrated = StaffMigration.MigrateSave(save, name, saltSeed, deliver, out StaffMigration.Plan plan, out string why);
            // Each count reads the cumulative test mailbox for the name after a run, so comparing
            // mail, mailAfterSecond and mailTimed shows whether a later run added mail.
            int mailed = deliver ? MailServer.TestMailOf(name).Count : 0;
            string why2 = null;
            byte[] again = migrated != null
                ? StaffMigration.MigrateSave(migrated, name, saltSeed, deliver, out StaffMigration.Plan replan, out why2) : null;
            int mailed2 = deliver ? MailServer.TestMailOf(name).Count : 0;
            // This third run repeats the first on the original save with the same name, salt and
            // delivery flag; idempotent is true only when both outputs exist and match byte for
            // byte.
            byte[] timed = StaffMigration.MigrateSave(save, name, saltSeed, deliver, out StaffMigration.Plan planned, out string why3);
            int mailed3 = deliver ? MailServer.TestMailOf(name).Count : 0;

            // The migrated save's audit, alone and against the save that was sent.
            SaveSummary got = migrated != null ? SaveSummary.Inspect(migrated) : null;
            // audit checks the migrated save against a second inspection of itself; maintained
            // checks it against the save that was sent, using the sent class id and a 60 argument
            // in both calls.
            string audit = got != null
                ? AntiCheat.CheckSave(got, SaveSummary.Inspect(migrated), 60f, got.ClassId, 0L, 0, 0, 0L, null, null)
                : "no migrated save";
            string maintained = got != null
                ? AntiCheat.CheckSave(sent, got, 60f, sent.ClassId, 0L, 0, 0, 0L, null, null)
                : "no migrated save";
            // staffMail lists each mail's subject, sender and item prefabs only when delivery was
            // on; otherwise it is null.
            return new
            {
                audit, maintained, sentRares = sent.RareItems, gotRares = got?.RareItems,
                sentEpics = sent.EpicItems, gotEpics = got?.EpicItems,
                planWhy = why, converted = plan?.Converted.ToArray(),
                overflow = plan?.Overflow.Select(i => new { prefab = i.m_dropPrefab?.name,
                    id = NamedItems.DefOf(i)?.Id, stack = i.m_stack }).ToArray(),
                sent = Describe(save), got = Describe(migrated), before = sent.Items, secondSave = again != null,
                againWhy = why2, timedWhy = why3,
                idempotent = timed != null && migrated != null && timed.SequenceEqual(migrated),
                mail = mailed, mailAfterSecond = mailed2, mailTimed = mailed3,
                staffMail = deliver ? MailServer.TestMailOf(name).Select(m => new
                { m.Subject, m.From, items = m.Items.Select(i => i.Prefab).ToArray() }).ToArray() : null,
            };
        }
    }
}
