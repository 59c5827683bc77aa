/*
 * Builds synthetic character saves, runs them through the slot-rebalance and armor-migration code,
 * and reports the resulting inventory, custom data and mail as anonymous objects for test
 * automation; it also drives the away card and edits character records. Each sim lays items into
 * an 8×40 Inventory, packs it with custom data through MakeSave, and reads blobs back by skipping
 * a fixed header before Inventory.Load. Both sims run their transform more than once so the report
 * can compare a first pass with a repeat. Both sims throw when ObjectDB.instance is not loaded.
 * TryHandleAway returns false for a command it does not know, leaving it to other handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Consts;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Loot;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.Stats;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Walks every StatType index below StatSheet.Count and keeps only values above zero, keyed
        /// by the enum name, so an item with no rolled stats yields an empty dictionary rather than
        /// a list of zeros.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, float> StatSheetOf(ItemDrop.ItemData item)
        {
            var stats = new System.Collections.Generic.Dictionary<string, float>();
            for (int i = 0; i < StatSheet.Count; i++)
            {
                float value = LootRoller.GetItemStat(item, (StatType)i);
                if (value > 0f) stats[((StatType)i).ToString()] = value;
            }
            return stats;
        }

        private static bool RunStarterKitSim(JObject args, out object result)
        {
            // Every argument is optional; absent keys fall back to a test character named
            // "~armortest", a level-20 warrior, nothing extra worn and no full bag.
            string name = (string)args["name"] ?? "~armortest";
            string cls = (string)args["cls"] ?? "warrior";
            string worn = (string)args["worn"];
            int level = (int?)args["level"] ?? 20;
            bool full = (bool?)args["full"] ?? false;
            bool noClass = (bool?)args["noClass"] ?? false;    // migration case: no class assigned yet
            bool handedOut = (bool?)args["handedOut"] ?? false;

            // Prefab lookups while adding items depend on the loaded ObjectDB, so the sim stops
            // early without it.
            var db = ObjectDB.instance;
            if (db == null) throw new InvalidOperationException("no ObjectDB");

            // Eight columns by forty rows, the same shape used when the blob is read back below.
            var inv = new Inventory("old", null, 8, 40);
            // Each call builds a fresh WornItemScope around the shared inventory and passes it by
            // ref, returning the added item so callers can tag its custom data.
            ItemDrop.ItemData Known(string prefab, int stack, int x, int y, bool equipped = false) { var a = new WornItemScope { inv = inv }; return AddWornItem(prefab, stack, x, y, equipped, ref a); }
            // Row 17 holds the worn gear in both sims; x runs 0..3 here for chest, legs, helmet
            // and cape.
            const int worn17 = 17;
            const int width = 8;
            Known("SwordBronze", 1, 0, 0);
            Known("ArmorLeatherChest", 1, 0, worn17, equipped: true);
            Known("ArmorLeatherLegs", 1, 1, worn17, equipped: true);
            Known("HelmetLeather", 1, 2, worn17, equipped: true);
            Known("CapeDeerHide", 1, 3, worn17, equipped: true);
            // Enum.Parse ignores case but throws on an unknown slot name, and First throws if no
            // tier-0 Leather definition exists for that slot; the extra piece lands at (4,17), not
            // equipped, tagged with the slot name.
            if (!string.IsNullOrEmpty(worn))
            {
                var slot = (PieceSlot)Enum.Parse(typeof(PieceSlot), worn, true);
                var def = ArmorPieces.Defs.First(d => d.Slot == slot && d.Tier == 0 && d.Weight == ArmorWeight.Leather);
                var extraItem = Known(def.Prefab, 1, 4, worn17);
                extraItem.m_customData["ValheimMMO.JewelrySlot"] = ArmorPieces.SlotName(slot);
            }
            // Fills rows 0..19, skipping occupied cells: rows 0..3 get Stone with stack 1+x+y
            // (x=2, y=3 gives 6), rows 4..16 stay empty, and free cells in rows 17..19 get
            // equipped leather chests.
            if (full)
            {
                for (int y = 0; y < 20; y++)
                    for (int x = 0; x < width; x++)
                    {
                        if (inv.GetItemAt(x, y) != null) continue;
                        if (y < 4) { Known("Stone", 1 + x + y, x, y); continue; }
                        if (y < worn17) continue;
                        Known("ArmorLeatherChest", 1, x, y, equipped: true);
                    }
            }

            // Copper is fixed at 777 so the reported gold can be compared across runs; the class
            // key is left out entirely when noClass is set.
            var custom = new Dictionary<string, string> { { "ValheimMMO.Level", level.ToString() }, { "ValheimMMO.Copper", "777" } };
            if (!noClass) custom["ValheimMMO.Class"] = cls;
            byte[] blobIn = MakeSave(inv, custom);
            // The int overload of Random.Range excludes its maximum, so the id falls in
            // 1..int.MaxValue-1.
            long playerId = UnityEngine.Random.Range(1, int.MaxValue);
            var cd = new CharacterData { Name = name, PlayerId = playerId, PlayerData = blobIn };
            var inSummary = SaveSummary.Inspect(blobIn);
            // Mail counts are taken before and after each OnSelect call; with the mail server
            // inactive every count stays 0 and deliveredMail is null.
            int planted = MailServer.Active ? MailServer.TestMailOf(name).Count : 0;

            // The blob reported below is PlayerData as it stands after this first call.
            bool wrote = SlotRebalance.OnSelect(cd, handedOut);
            byte[] pristineBlob = cd.PlayerData;
            int kitMail = MailServer.Active ? MailServer.TestMailOf(name).Count : 0;

            // A second call on the same CharacterData; its return value becomes wroteOut and the
            // mail count after it becomes after_repack.
            bool rewrote = SlotRebalance.OnSelect(cd, handedOut);
            int repackMail = MailServer.Active ? MailServer.TestMailOf(name).Count : 0;

            var check = new Inventory("check", null, 8, 40);
            var br = new ZPackage(pristineBlob);
            // The header is read in order (one int, four floats, a string, a float) and discarded
            // only to move the package to the start of the inventory data.
            br.ReadInt(); br.ReadSingle(); br.ReadSingle(); br.ReadSingle(); br.ReadSingle(); br.ReadString(); br.ReadSingle();
            check.Load(br);
            var outSummary = SaveSummary.Inspect(pristineBlob);

            // The output summary is passed alongside a fresh summary of the same blob, with 60f
            // and zero values for the remaining arguments; the returned string becomes antiCheat
            // in the report.
            string violation = AntiCheat.CheckSave(outSummary, SaveSummary.Inspect(pristineBlob), 60f, outSummary.ClassId, 0L, 0, 0, 0L);
            var archetype = ClassRegistry.Get(cls);
            // The items list keeps only entries ArmorPieces.IsPiece accepts, so the bronze sword
            // and stones are not listed; migrationBody feeds the StarterKitNotice value through
            // KitMessage.
            result = new
            {
                wroteIn = wrote, wroteOut = rewrote,
                classesIn = inSummary.Items, classesOut = outSummary.Items,
                level = outSummary.Level,
                gold = outSummary.Gold,
                migrationKit = outSummary.Custom.TryGetValue("ValheimMMO.StarterKit", out var _mk) ? _mk : null,
                migrationPieces = outSummary.Custom.TryGetValue("ValheimMMO.StarterPieces", out var _mp) ? _mp : null,
                migrationNotice = outSummary.Custom.TryGetValue("ValheimMMO.StarterKitNotice", out var _mn) ? _mn : null,
                migrationBody = outSummary.Custom.TryGetValue("ValheimMMO.StarterKitNotice", out var _mb) ? ValheimMMO.Loot.ArmorPieces.KitMessage(_mb) : null,
                worn = outSummary.Custom.TryGetValue("ValheimMMO.SlotRebalance", out var _rl) ? _rl : null,
                antiCheat = violation,
                maxTier = LootRoller.MaxOpenTier,
                items = check.GetAllItems().Where(ArmorPieces.IsPiece).Select(i => new
                {
                    prefab = (i.m_dropPrefab ? i.m_dropPrefab.name : "?"),
                    x = i.m_gridPos.x, y = i.m_gridPos.y,
                    equipped = i.m_equipped,
                    slot = i.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out var p) ? p : null,
                    stamina = LootRoller.GetItemStat(i, StatType.Stamina),
                    rarity = LootRoller.GetRarity(i).ToString(),
                    binding = ValheimMMO.Loot.Binding.Get(i).ToString(),
                    quality = i.m_quality,
                    staminaTier = i.m_customData.TryGetValue("ValheimMMO.Stat.Stamina", out var st) ? st : null,
                    stats = StatSheetOf(i),
                }).ToArray(),
                planted, after_kit = kitMail, after_repack = repackMail,
                deliveredMail = MailServer.Active ? MailServer.TestMailOf(name).Select(m => new
                {
                    subject = m.Subject,
                    from = m.From,
                    body = m.Body,
                    prefabs = m.Items.Select(i => i.Prefab).ToArray(),
                }).ToArray() : null,
            };
            return true;
        }

        /// <summary>
        /// Defaults to a ranger named "~armortest"; deliver controls whether mail counts and the
        /// mail list are read.
        /// </summary>
        private static bool RunArmorMigrateSim(JObject args, out object result)
        {
            string name = (string)args["name"] ?? "~armortest";
            string cls = (string)args["cls"] ?? "ranger";
            bool deliver = (bool?)args["deliver"] ?? false;
            bool full = (bool?)args["full"] ?? false;

            var db = ObjectDB.instance;
            if (db == null) throw new InvalidOperationException("no ObjectDB");

            var inv = new Inventory("old", null, 8, 40);
            ItemDrop.ItemData Known(string prefab, int stack, int x, int y, bool equipped = false) { var a = new WornItemScope { inv = inv }; return AddWornItem(prefab, stack, x, y, equipped, ref a); }
            const int worn17 = 17;
            Known("SwordBronze", 1, 0, 0);
            // Fills the first 32 cells row by row (i=9 maps to x=1, y=1 with stack 10), skipping
            // the sword's cell at (0,0).
            if (full)
            {
                for (int i = 0; i < 32; i++)
                    if (inv.GetItemAt(i % 8, i / 8) == null) Known("Stone", i + 1, i % 8, i / 8);
            }
            // Eight equipped pieces occupy x=0..7 of row 17, mixing bronze, iron, mage and leather
            // gear with two MMO pieces tagged by slot.
            var chest = Known("ArmorBronzeChest", 1, 0, worn17, equipped: true);
            Known("ArmorBronzeLegs", 1, 1, worn17, equipped: true);
            Known("HelmetIron", 1, 2, worn17, equipped: true);
            Known("ArmorMageChest", 1, 3, worn17, equipped: true);
            Known("HelmetLeather", 1, 4, worn17, equipped: true);
            Known("CapeDeerHide", 1, 5, worn17, equipped: true);
            Known("MMO_BootsBronze", 1, 6, worn17, equipped: true).m_customData["ValheimMMO.JewelrySlot"] = "Feet";
            Known("MMO_GlovesIron", 1, 7, worn17, equipped: true).m_customData["ValheimMMO.JewelrySlot"] = "Hands";
            // The chest gets rarity 3, stamina 12, a pickup binding and quality 2, so Describe can
            // show whether these values survive migration.
            chest.m_customData["ValheimMMO.Rarity"] = "3";
            chest.m_customData["ValheimMMO.Stat.Stamina"] = "12";
            ValheimMMO.Loot.Binding.Set(chest, ValheimMMO.Loot.BindType.Pickup);
            chest.m_quality = 2;

            var custom = new Dictionary<string, string> { { "ValheimMMO.Level", "12" }, { "ValheimMMO.Class", cls }, { "ValheimMMO.Copper", "777" } };
            byte[] blobIn = MakeSave(inv, custom);
            long playerId = UnityEngine.Random.Range(1, int.MaxValue);

            var inSummary = SaveSummary.Inspect(blobIn);

            // MigrateSave returns the new blob or null and reports its plan and a skipped flag
            // through out parameters.
            byte[] blobOut = ValheimMMO.Classes.ArmorMigration.MigrateSave(blobIn, name, playerId, deliver, out var plan, out var engineSkipped);
            // Mail is counted after each of the three migrations; when deliver is false every
            // count is 0 and the mail list is null.
            int plantedAfterFirst = deliver ? MailServer.TestMailOf(name).Count : 0;
            string engineSkippedB = null;
            ValheimMMO.Classes.ArmorMigration.Plan planB;
            // The second pass runs on the first pass's output and is skipped when that output is
            // null; outputIsValid reports whether this pass produced a blob.
            byte[] blobOut2 = blobOut != null ? ValheimMMO.Classes.ArmorMigration.MigrateSave(blobOut, name, playerId, deliver, out planB, out engineSkippedB) : null;
            int plantedAfterSecond = deliver ? MailServer.TestMailOf(name).Count : 0;
            // Determinism: the same input through a fresh migration must produce byte-identical output (roll RNG).
            var blobOut3 = ValheimMMO.Classes.ArmorMigration.MigrateSave(blobIn, name, playerId, deliver, out _, out string dup);
            int plantedAfterThird = deliver ? MailServer.TestMailOf(name).Count : 0;
            // Without a migrated blob, violation holds "no migrated save" instead of calling
            // CheckSave.
            var migSummary = blobOut != null ? SaveSummary.Inspect(blobOut) : null;
            string violation = migSummary != null ? AntiCheat.CheckSave(migSummary, SaveSummary.Inspect(blobOut), 60f, migSummary.ClassId, 0L, 0, 0, 0L) : "no migrated save";

            // Decode a save blob into (prefab, x, y, equipped, stamina) tuples for inspection.
            object Describe(byte[] blob)
            {
                // A null blob yields null, so bagAfter is null when migration returned nothing.
                if (blob == null) return null;
                var check = new Inventory("check", null, 8, 40);
                var br = new ZPackage(blob);
                br.ReadInt(); br.ReadSingle(); br.ReadSingle(); br.ReadSingle(); br.ReadSingle(); br.ReadString(); br.ReadSingle();
                check.Load(br);
                var s = SaveSummary.Inspect(blob);
                return new { level = s.Level, gold = s.Gold, items = s.Items, cls = s.ClassId,
                    rule = s.Custom.TryGetValue("ValheimMMO.ArmorRule", out var r) ? r : null,
                    notice = s.Custom.TryGetValue("ValheimMMO.ArmorNotice", out var n) ? n : null,
                    converted = s.Custom.TryGetValue("ValheimMMO.ArmorConverted", out var c) ? c : null,
                    mail = s.Custom.TryGetValue("ValheimMMO.ArmorMail", out var a) ? a : null,
                    all = check.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i =>
                    {
                        string tier = i.m_customData.TryGetValue("ValheimMMO.Tier", out var t) ? t : null;
                        return new
                        {
                            prefab = i.m_dropPrefab ? i.m_dropPrefab.name : "?",
                            x = i.m_gridPos.x, y = i.m_gridPos.y, equipped = i.m_equipped,
                            stamina = LootRoller.GetItemStat(i, StatType.Stamina),
                            rarity = LootRoller.GetRarity(i).ToString(),
                            binding = ValheimMMO.Loot.Binding.Get(i).ToString(),
                            quality = i.m_quality,
                            tier = tier,
                        };
                    }).ToArray(),
                };
            }

            // took, converted and overflow are null when MigrateSave gave no plan; message is
            // built only when at least one piece was converted.
            result = new
            {
                violation,
                engineSkipped = engineSkipped,
                took = plan != null ? plan.TakenOff.ToArray() : null,
                converted = plan != null ? plan.Converted.ToArray() : null,
                message = plan != null && plan.Converted.Count > 0 ? ValheimMMO.Classes.ArmorMigration.ConvertedMessage(ValheimMMO.Classes.ClassRegistry.Get(cls), plan.Converted) : null,
                overflow = plan != null ? plan.Overflow.Select(i => new { prefab = i.m_dropPrefab?.name, qty = i.m_stack }).ToArray() : null,
                bagBefore = Describe(blobIn),
                bagAfter = Describe(blobOut),
                savedItems = inSummary.Items,
                outputIsValid = blobOut2 != null,
                secondSkippedFlag = engineSkippedB,
                dup,
                deepSame = blobOut3 != null && blobOut != null && blobOut3.SequenceEqual(blobOut),
                plantedAfterFirst, plantedAfterSecond, plantedAfterThird,
                mail = deliver ? MailServer.TestMailOf(name).Select(m => new { subject = m.Subject, from = m.From, body = m.Body, prefabs = m.Items.Select(i => i.Prefab).ToArray() }).ToArray() : null,
            };
            return true;
        }

        /// <summary>
        /// Each known command sets result and returns true; any other command returns false with
        /// result null.
        /// </summary>
        private static bool TryHandleAway(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "away_state":
                    result = UI.AwayCard.State();
                    return true;
                case "away_show":
                {
                    // The json argument is required; without it the command throws
                    // ArgumentException instead of showing a card.
                    string card = (string)args["json"] ?? throw new ArgumentException("json: the card");
                    UI.AwayCard.TestShow(card);
                    result = UI.AwayCard.State();
                    return true;
                }
                case "away_dismiss":
                    UI.AwayCard.Dismiss();
                    result = UI.AwayCard.State();
                    return true;
                case "away_build":
                {
                    string name = (string)args["name"] ?? throw new ArgumentException("name: the character");
                    result = new
                    {
                        enabled = AwayServer.Enabled,
                        minMinutes = AwayServer.MinMinutes,
                        summary = AwayServer.TestBuild(name, (double?)args["hours"] ?? 2, (string)args["previousVersion"] ?? ""),
                    };
                    return true;
                }
                case "away_set_last":
                {
                    string name = (string)args["name"] ?? throw new ArgumentException("name: the character");
                    // An unknown name throws ArgumentException instead of creating a record.
                    CharacterServer.Record r = CharacterServer.ByName(name);
                    if (r == null) throw new ArgumentException("no such character");
                    // Each field changes only when its argument is present, so hoursAgo and
                    // version can be set on their own.
                    if (args["hoursAgo"] != null)
                        r.LastPlayed = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (long)((double)args["hoursAgo"] * 3600);
                    if (args["version"] != null) r.LastVersion = (string)args["version"];
                    result = new { lastPlayed = r.LastPlayed, lastVersion = r.LastVersion };
                    return true;
                }
            }
            // Returning false signals that the command is not an away command.
            return false;
        }
    }
}
