/*
 * Parses a player data blob with ZPackage into a SaveSummary of counters, sets and the mod's
 * string table, and rebuilds the blob after edits. Walk is the shared reader. It steps through the
 * header, inventory, recipes, skipped sections, foods and skills, recording inventory facts on the
 * way, and reports where the mod's table starts and ends. Inspect builds on Walk to read named
 * table keys. EditCustom and EditInventory use Walk's offsets to splice newly serialized sections
 * between the untouched original bytes. CountOversize reads the inventory block a second time,
 * from the raw bytes on its own package, so oversized stacks are counted apart from
 * Inventory.Load.
 */
using System;
using System.Collections.Generic;
using ValheimMMO.Building;
using ValheimMMO.Cosmetics;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Pvp;

namespace ValheimMMO.Server {
    // The save truth, read out of a player file's raw bytes. The checks, the
    // edits and the dump all share this one parse.
    //
    // Walk reads player data of layout version 33 and later and throws on
    // anything older rather than guessing at the offsets.
    public class SaveSummary {
        /// <summary>
        /// Stays 1 only when the table has no ValheimMMO.Level key. When the value is present but
        /// not an integer, Inspect's TryParse writes 0 here.
        /// </summary>
        public int Level = 1;
        public long Xp;
        public long Gold;
        public string ClassId = "";
        public float MaxHealth;
        public long RestedXp;
        public int AchievementPoints;
        public HashSet<string> QuestsDone = new HashSet<string>();
        // Sum of the stack sizes of everything in the inventory.
        public int Items;
        /// <summary>
        /// Counts uncrafted items tagged rarity 2, plus the clamped rare count from
        /// ValheimMMO.LootWaiting. Items with a nonzero crafter id go to CraftedRare and
        /// CraftedEpic instead.
        /// </summary>
        public int RareItems;
        public int EpicItems;
        public int CraftedRare;
        public int CraftedEpic;
        // Stack totals by escrow key, for items that have one.
        public Dictionary<string, int> Stacks
            = new Dictionary<string, int>(StringComparer.Ordinal);
        // How far stacks exceed their prefab's stack cap, by escrow key.
        public Dictionary<string, int> Oversize
            = new Dictionary<string, int>(StringComparer.Ordinal);
        public string GuardianPower = "";
        public List<ItemDrop.ItemData> Equipped = new List<ItemDrop.ItemData>();
        // Names of the active foods.
        public List<string> Foods = new List<string>();
        /// <summary>
        /// One entry per legendary item. An item with no serial, or a null one, adds an empty
        /// string, so the list length still matches the item count.
        /// </summary>
        public List<string> LegendarySerials = new List<string>();
        public List<string> PvpItems = new List<string>();
        public List<string> Blueprints = new List<string>();
        // Known recipe names.
        public HashSet<string> Known = new HashSet<string>();
        public HashSet<string> Collectable = new HashSet<string>();
        public HashSet<string> Appearances = new HashSet<string>();
        public Discovery.SaveGear Gear = new Discovery.SaveGear();
        // The mod's key/value table, as read by Walk.
        public Dictionary<string, string> Custom = new Dictionary<string, string>();
        // `ValheimMMO.Delivered`, split into its ids.
        public HashSet<string> Delivered
            = new HashSet<string>(StringComparer.Ordinal);
        public Dictionary<string, string> Grants
            = new Dictionary<string, string>(StringComparer.Ordinal);
        public HashSet<string> GrantDupes
            = new HashSet<string>(StringComparer.Ordinal);
        // Skill types to levels.
        public Dictionary<int, float> Skills
            = new Dictionary<int, float>();
        public int Kills, Deaths;
        public int BossKills, DungeonClears;
        public HashSet<string> Rolled = new HashSet<string>(StringComparer.Ordinal);
        // Items whose numbers exceed their budget, keyed by
        // `Reforge.Signature`, with the problem reported for each.
        public Dictionary<string, string> BadItems
            = new Dictionary<string, string>();
        public Dictionary<string, long> AchEarned
            = new Dictionary<string, long>();
        public Dictionary<string, long> AchCounters
            = new Dictionary<string, long>();
        public Dictionary<string, long> BossCounters
            = new Dictionary<string, long>();
        public Dictionary<string, int> Values
            = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Total quantity held under an escrow key: the loaded stack total plus whatever
        /// CountOversize found past the prefab cap. For example, 100 in Stacks and 30 in Oversize
        /// gives 130, and a key in neither gives 0.
        /// </summary>
        public int RawStack(string key) {
            int own, sparked;
            return (Stacks.TryGetValue(key, out own) ? own : 0)
                + (Oversize.TryGetValue(key, out sparked) ? sparked : 0);
        }

        // Defaults when there is no data; throws on a file older than
        // layout version 33.
        public static SaveSummary Inspect(byte[] playerData) {
            SaveSummary s = new SaveSummary();
            // A null blob skips Walk, so nothing throws and every field keeps its initializer.
            if (playerData == null) { return s; }
            int dataStart, dataEnd;
            // Walk fills the inventory, recipe, food and skill fields of s and returns the table.
            // Its offsets are not needed here.
            Dictionary<string, string> custom = Walk(playerData, s, out dataStart, out dataEnd);
            string v;
            if (custom.TryGetValue("ValheimMMO.Level", out v)) {
                int.TryParse(v, out s.Level);
            }
            if (custom.TryGetValue("ValheimMMO.Xp", out v)) {
                long.TryParse(v, out s.Xp);
            }
            s.Custom = custom;
            if (custom.TryGetValue("ValheimMMO.Delivered", out v)) {
                foreach (string id in DeliveryBook.ParseIds(v)) {
                    s.Delivered.Add(id);
                }
            }
            // Expected as two integers joined by '|'. Each is clamped to 0..200 before being
            // added, so "250|-3" adds 200 rare and 0 epic. Any other shape, or a part that is not
            // an integer, adds nothing.
            if (custom.TryGetValue("ValheimMMO.LootWaiting", out v)) {
                string[] parts = v.Split('|');
                if (parts.Length == 2) {
                    int r, e;
                    if (int.TryParse(parts[0], out r) && int.TryParse(parts[1], out e)) {
                        s.RareItems += UnityEngine.Mathf.Clamp(r, 0, 200);
                        s.EpicItems += UnityEngine.Mathf.Clamp(e, 0, 200);
                    }
                }
            }
            s.Gold = Currency.Gold.Read(custom);
            if (custom.TryGetValue("ValheimMMO.Achievements", out v)) {
                Achievements.Summarize(v, s);
            }
            if (custom.TryGetValue("ValheimMMO.Class", out v)) {
                s.ClassId = v;
            }
            if (custom.TryGetValue("ValheimMMO.Rested", out v)) {
                long.TryParse(v, out s.RestedXp);
            }
            if (custom.TryGetValue("ValheimMMO.QuestsDone", out v)) {
                // Comma-separated, so "q1,,q2," gives q1 and q2.
                string[] ids = v.Split(',');
                // Blank ids are skipped.
                for (int i = 0; i < ids.Length; i++) {
                    string id = ids[i];
                    if (id.Length > 0) { s.QuestsDone.Add(id); }
                }
            }
            return s;
        }

        // Rewrites the mod's key/value table and keeps the bytes before and
        // after it as they are.
        public static byte[] EditCustom(byte[] playerData, Action<Dictionary<string, string>> edit) {
            int customStart, appendix;
            // The SaveSummary passed here is thrown away, because only the table and its byte
            // range matter. customStart is where the table's count begins, and appendix is just
            // past its last pair.
            Dictionary<string, string> custom = Walk(
                playerData, new SaveSummary(), out customStart, out appendix);
            edit(custom);
            var table = new ZPackage();
            // Written in the same shape Walk reads: a count, then key and value strings in turn.
            // Pairs come out in the dictionary's enumeration order.
            table.Write(custom.Count);
            foreach (KeyValuePair<string, string> kv in custom) {
                table.Write(kv.Key);
                table.Write(kv.Value);
            }
            byte[] tableBytes = table.GetArray();
            // The prefix up to the table, then the new table, then everything after the old table.
            // For a 1000-byte blob whose table spans 600..700 and a new table of 150 bytes, the
            // result is 600 + 150 + 300 = 1050 bytes.
            byte[] rebuilt = new byte[
                customStart + tableBytes.Length + (playerData.Length - appendix)];
            Buffer.BlockCopy(playerData, 0, rebuilt, 0, customStart);
            Buffer.BlockCopy(tableBytes, 0, rebuilt, customStart, tableBytes.Length);
            Buffer.BlockCopy(playerData, appendix,
                rebuilt, customStart + tableBytes.Length, playerData.Length - appendix);
            return rebuilt;
        }

        // Rewrites the inventory and the table together: the inventory sits
        // before the table, so both edits land in one left-to-right pass.
        // Refuses when not every item of the inventory loads, and returns
        // null when the edit declines.
        public static byte[] EditInventory(byte[] playerData,
                Func<Inventory, Dictionary<string, string>, bool> edit, out string problem) {
            problem = null;
            var pkg = new ZPackage(playerData);
            int version = pkg.ReadInt();
            if (version < 33) {
                problem = $"unsupported player data version {version}";
                return null;
            }
            // This is the same header Walk reads: four floats, a string and a float. It leaves pkg
            // on the inventory block.
            pkg.ReadSingle(); pkg.ReadSingle(); pkg.ReadSingle(); pkg.ReadSingle();
            pkg.ReadString(); pkg.ReadSingle();
            int invStart = pkg.GetPos();
            // A second package peeks at the inventory's own version and item count without moving
            // pkg, which Inventory.Load must read from invStart. From inventory version 108 the
            // count is an unsigned short; before that it is an int.
            var countPkg = new ZPackage(playerData);
            countPkg.SetPos(invStart);
            int invCount = countPkg.ReadInt() >= 108 ? countPkg.ReadUShort() : countPkg.ReadInt();
            var inv = new Inventory("migrate", null, 8, 40);
            inv.Load(pkg);
            // Load leaves pkg at the end of the inventory block.
            int invEnd = pkg.GetPos();
            // A partial load is a total loss if re-saved, so never proceed past
            // one.
            if (inv.GetAllItems().Count != invCount) {
                problem = $"{invCount - inv.GetAllItems().Count} of {invCount} items " +
                          "can't be loaded here";
                return null;
            }
            int customStart, appendix;
            // The version was checked above, so Walk will not throw on it. It runs again only to
            // find the table offsets, which lie after invEnd.
            Dictionary<string, string> custom = Walk(
                playerData, new SaveSummary(), out customStart, out appendix);
            // A decline returns null with problem still null, which tells it apart from a refusal.
            if (!edit(inv, custom)) { return null; }

            var invPkg = new ZPackage();
            inv.Save(invPkg);
            var table = new ZPackage();
            table.Write(custom.Count);
            foreach (KeyValuePair<string, string> kv in custom) {
                table.Write(kv.Key);
                table.Write(kv.Value);
            }
            byte[] invBytes = invPkg.GetArray();
            byte[] tableBytes = table.GetArray();
            // Five segments: header, new inventory, the untouched bytes between inventory and
            // table, new table, tail. Example: invStart 40, old inventory ending at 400, table
            // 900..960 in a 1000-byte blob, new inventory of 300 bytes and new table of 80 bytes.
            // That gives 40 + 300 + 500 + 80 + 40 = 960 bytes.
            var rebuilt = new byte[
                invStart + invBytes.Length
                + (customStart - invEnd) + tableBytes.Length
                + (playerData.Length - appendix)];
            // at tracks the write position, so each copy starts where the previous one ended.
            int at = 0;
            Buffer.BlockCopy(playerData, 0, rebuilt, at, invStart); at += invStart;
            Buffer.BlockCopy(invBytes, 0, rebuilt, at, invBytes.Length); at += invBytes.Length;
            Buffer.BlockCopy(playerData, invEnd, rebuilt, at, customStart - invEnd);
            at += customStart - invEnd;
            Buffer.BlockCopy(tableBytes, 0, rebuilt, at, tableBytes.Length); at += tableBytes.Length;
            Buffer.BlockCopy(playerData, appendix, rebuilt, at, playerData.Length - appendix);
            return rebuilt;
        }

        // Throws when the bytes are older than layout version 33: every caller
        // would otherwise decode the table off the wrong bytes.
        static Dictionary<string, string> Walk(byte[] playerData, SaveSummary s,
                out int start, out int end) {
            var pkg = new ZPackage(playerData);
            int version = pkg.ReadInt();
            if (version < 33) {
                throw new InvalidOperationException(
                    $"unsupported player data version {version}");
            }
            // The first header float is kept as MaxHealth. The other three, and the float after
            // the guardian power, are skipped.
            s.MaxHealth = pkg.ReadSingle(); pkg.ReadSingle(); pkg.ReadSingle(); pkg.ReadSingle();
            s.GuardianPower = pkg.ReadString();
            pkg.ReadSingle();
            // Called with the inventory's start offset before inv.Load moves pkg. CountOversize
            // reads on its own package.
            CountOversize(playerData, pkg.GetPos(), s.Oversize);
            var inv = new Inventory("inspect", null, 8, 40);
            inv.Load(pkg);
            var parsed = new List<ItemDrop.ItemData>();
            // Each loaded item feeds several tallies. Items without an escrow key are still
            // counted in Items and passed to the later inspectors.
            foreach (ItemDrop.ItemData item in inv.GetAllItems()) {
                s.Items += item.m_stack;
                string key = EscrowItems.Key(item);
                if (key != null) {
                    int have;
                    s.Stacks[key] = (s.Stacks.TryGetValue(key, out have) ? have : 0)
                        + item.m_stack;
                }
                if (key != null) {
                    DupeWatch.Inspect(item, key, s);
                }
                if (item.m_equipped || item.m_customData.ContainsKey("ValheimMMO.JewelrySlot")) {
                    s.Equipped.Add(item);
                }
                if (item.m_customData.ContainsKey("ValheimMMO.Legendary")) {
                    s.LegendarySerials.Add(
                        item.m_customData.TryGetValue("ValheimMMO.LegendarySerial", out var legendary)
                        ? legendary ?? "" : "");
                }
                if (item.m_customData.TryGetValue("ValheimMMO.Rarity", out string rarity)) {
                    // A nonzero crafter id separates crafted items from the rest. Rarity values
                    // other than "2" and "3" are not counted.
                    bool crafted = item.m_crafterID != 0;
                    if (rarity == "2") {
                        if (crafted) { s.CraftedRare++; } else { s.RareItems++; }
                    } else if (rarity == "3") {
                        if (crafted) { s.CraftedEpic++; } else { s.EpicItems++; }
                    }
                }
                LootGrants.Inspect(item, s);
                Transmog.Inspect(item, s);
                Discovery.Inspect(item, s.Gear);
                string pvp = PvpGear.Inspect(item);
                if (pvp != null) { s.PvpItems.Add(pvp); }
                string schematic = Building.Blueprints.Inspect(item);
                if (schematic != null) { s.Blueprints.Add(schematic); }
                // Kept for the budget check, which runs only after the whole blob up to the
                // table's end has been read.
                parsed.Add(item);
            }
            int known = pkg.ReadInt();
            for (int i = 0; i < known; i++) {
                s.Known.Add(pkg.ReadString());
            }
            // Pairs of a string and an int, read only to get past them.
            int stations = pkg.ReadInt();
            for (int i = 0; i < stations; i++) {
                pkg.ReadString();
                pkg.ReadInt();
            }
            // Five sections, each a count followed by that many strings, are skipped.
            SkipStrings(pkg); SkipStrings(pkg); SkipStrings(pkg);
            SkipStrings(pkg); SkipStrings(pkg);
            // These string pairs are skipped. This is not the mod's table, which comes after the
            // skills.
            int custom = pkg.ReadInt();
            for (int i = 0; i < custom; i++) {
                pkg.ReadString();
                pkg.ReadString();
            }
            // Two strings, two vectors and an int are read only to advance the position.
            pkg.ReadString();
            pkg.ReadString();
            pkg.ReadVector3();
            pkg.ReadVector3();
            pkg.ReadInt();
            // Active foods: the name, then a float that is skipped.
            int foods = pkg.ReadInt();
            for (int i = 0; i < foods; i++) {
                s.Foods.Add(pkg.ReadString());
                pkg.ReadSingle();
            }
            pkg.ReadInt();
            int skills = pkg.ReadInt();
            for (int i = 0; i < skills; i++) {
                int type = pkg.ReadInt();
                float level = pkg.ReadSingle();
                // Each skill entry holds a type, a level and a second float that is discarded. A
                // repeated type keeps the last level.
                pkg.ReadSingle();
                s.Skills[type] = level;
            }
            // The mod's table follows the skills.
            start = pkg.GetPos();
            var table = new Dictionary<string, string>();
            int modPairs = pkg.ReadInt();
            // The key is read before the value, because C# evaluates the indexer argument before
            // the right-hand side. A repeated key keeps the last value.
            for (int i = 0; i < modPairs; i++) { table[pkg.ReadString()] = pkg.ReadString(); }
            end = pkg.GetPos();
            // Items that break their budget are recorded under their signature. A later item with
            // the same signature replaces the earlier problem.
            foreach (ItemDrop.ItemData item in parsed) {
                string problem = Reforge.BudgetProblem(item,
                    SlotRebalance.LegacyBudget(item));
                if (problem != null) {
                    s.BadItems[Reforge.Signature(item)] = problem;
                }
            }
            return table;
        }

        // Counts, per escrow key, how far stacks in the raw inventory block
        // exceed their prefab's stack cap. Read from the raw bytes rather than
        // through `Inventory.Load`. Only inventory layout 108 and later is
        // counted.
        //
        // Read defensively rather than thrown from: a malformed block just
        // stops the count.
        internal static void CountOversize(byte[] playerData, int at, Dictionary<string, int> into) {
            // Counts added before a failure stay in into, since the catch only stops further
            // reading.
            try {
                // A separate package leaves Walk's position untouched.
                var pkg = new ZPackage(playerData);
                pkg.SetPos(at);
                int invVersion = pkg.ReadInt();
                if (invVersion < 108) { return; }
                int count = pkg.ReadUShort();
                for (int i = 0; i < count; i++) {
                    var item = new ItemDrop.ItemData();
                    // Load fills item and returns the prefab hash that is used to look up the
                    // stack cap.
                    int prefabHash = ItemDrop.ItemData.Load(
                        pkg, item, (global::Version.Item)invVersion);
                    // A single item cannot exceed a cap of at least 1, and without ObjectDB no cap
                    // can be found.
                    if (item.m_stack <= 1 || ObjectDB.instance == null) { continue; }
                    var prefab = ObjectDB.instance.GetItemPrefab(prefabHash);
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    int cap = drop != null ? drop.m_itemData.m_shared.m_maxStackSize : 0;
                    // A cap below 1 means no usable prefab or cap was found. With a cap of 50 and
                    // a stack of 80, 30 is added under the item's key.
                    if (cap < 1 || item.m_stack <= cap) { continue; }
                    string key = EscrowItems.Key(prefab.name, item.m_quality,
                        item.m_customData);
                    int have;
                    into[key] = (into.TryGetValue(key, out have) ? have : 0) + (item.m_stack - cap);
                }
            } catch (Exception) {
                // A malformed block must not abort the caller.
            }
        }

        /// <summary>
        /// Reads an int count, then that many strings, discarding them.
        /// </summary>
        static void SkipStrings(ZPackage pkg) {
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++) { pkg.ReadString(); }
        }
    }
}
