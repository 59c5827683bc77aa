/*
 * Brings each character's equipped armor in line with the armor weights its class may wear, and
 * records the outcome in the character's custom data. On the server, OnSelect passes the save to
 * MigrateSave, whose SaveSummary.EditInventory callback runs Convert on the stored inventory.
 * Convert tries MakeTwin, which uses TwinOrder and TwinPrefabs, before it unequips a piece.
 * MigrateSave then compares the edited save with the original and mails whatever no longer fits.
 * In the world, ClientCheck shows and clears the notices the server left, or does the same work
 * live when this process is the server. Log keeps the recent outcome lines from both paths.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.InventoryExt;
using ValheimMMO.Loot;
using ValheimMMO.Server;
using ValheimMMO.Social;

namespace ValheimMMO.Classes
{
    /// <summary>
    /// Brings saves that predate armor weights in line with them, once per character. Worn armor the class cannot wear becomes a
    /// same-tier piece of a weight it can wear, or is taken off. This runs on the server when a character is selected, and in the
    /// world as a last resort when server and client share a process.
    /// </summary>
    public static class ArmorMigration
    {
        /// <summary>
        /// Holds Version once a character is migrated; the save path and the in-world path both
        /// compare against it, so changing Version makes every character migrate again.
        /// </summary>
        public const string KeyDone = "ValheimMMO.ArmorRule";
        /// <summary>
        /// Display names of pieces that were taken off, joined by "|", with a leading "!" when
        /// overflow was mailed; ClientCheck reads it and removes it.
        /// </summary>
        public const string KeyNotice = "ValheimMMO.ArmorNotice";
        /// <summary>
        /// "weight:slot" notes joined by "|"; ClientCheck shows them once and then removes the key.
        /// </summary>
        public const string KeyConverted = "ValheimMMO.ArmorConverted";
        /// <summary>
        /// Counts the migrations that mailed overflow, and feeds the mail key so each run's mails
        /// get a distinct key.
        /// </summary>
        public const string KeyMail = "ValheimMMO.ArmorMail";
        public const string Subject = "Armor you can't wear";
        public const string Version = "2";

        /// <summary>Recent migration lines, oldest first.</summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// Prefabs of each weight by tier, as helmet, chest and legs. A null tier has no set of that weight. A prefab that is
        /// switched off is skipped.
        /// </summary>
        private static readonly Dictionary<ArmorWeight, string[][]> Twins = new Dictionary<ArmorWeight, string[][]>
        {
            { ArmorWeight.Leather, new[] {
                new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs" }, new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs" },
                new[] { "HelmetRoot", "ArmorRootChest", "ArmorRootLegs" }, new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs" }, new[] { "HelmetLox", "ArmorLoxChest", "ArmorLoxLegs" } } },
            { ArmorWeight.Mail, new[] {
                new[] { "MMO_HelmetRing", "MMO_ChestRing", "MMO_LegsRing" }, new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs" }, new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs" },
                new[] { "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs" } } },
            { ArmorWeight.Cloth, new[] {
                new[] { "MMO_HelmetRags", "ArmorRagsChest", "ArmorRagsLegs" }, new[] { "MMO_HelmetLinen", "MMO_ChestLinen", "MMO_LegsLinen" }, new[] { "MMO_HelmetBog", "MMO_ChestBog", "MMO_LegsBog" },
                new[] { "MMO_HelmetRime", "MMO_ChestRime", "MMO_LegsRime" }, null, new[] { "HelmetMage", "ArmorMageChest", "ArmorMageLegs" } } },
        };

        /// <summary>
        /// Result of one conversion pass, shared by the save path and the in-world path.
        /// </summary>
        public sealed class Plan
        {
            /// <summary>
            /// Overflow is left out because it is only filled after something changed.
            /// </summary>
            public bool Changed { get { return TakenOff.Count > 0 || Converted.Count > 0; } }

            /// <summary>What came off because it cannot be worn and could not become a version of itself.</summary>
            public List<string> TakenOff = new List<string>();

            /// <summary>What did not fit in the bags afterwards.</summary>
            public List<ItemDrop.ItemData> Overflow = new List<ItemDrop.ItemData>();

            /// <summary>What kept its tier as a piece of another weight, as "weight:slot".</summary>
            public List<string> Converted = new List<string>();
        }

        /// <summary>
        /// What to print for converted pieces, grouped by the weight they became. Null when nothing was converted.
        /// </summary>
        public static string ConvertedMessage(ClassDef cls, IEnumerable<string> notes)
        {
            List<string> lines = new List<string>();
            // Notes without a colon are skipped, and grouping by the text before the colon gives
            // one line per target weight; "Leather:helmet", "Leather:chest" and "Mail:legs" make
            // two groups.
            foreach (IGrouping<string, string> g in notes.Where(n => n.Contains(":")).GroupBy(n => n.Split(':')[0]))
            {
                // Distinct collapses repeated slots, such as two converted helmets.
                string[] slots = g.Select(n => n.Split(':')[1]).Distinct().ToArray();
                // Three slots read "helmet, chest and legs"; one slot stays as it is.
                string what = slots.Length == 1 ? slots[0] : string.Join(", ", slots.Take(slots.Length - 1)) + " and " + slots.Last();
                lines.Add("your " + what + " became " + g.Key + " with the same stats");
            }
            if (lines.Count == 0)
            {
                return null;
            }
            // The class name is pluralised just by appending "s".
            return cls.Name + "s wear " + ArmorWeights.KindsText(cls) + ": " + string.Join("; ", lines.ToArray()) + ".";
        }

        public static bool Done(Player p)
        {
            string v;
            // A missing player or any stored value other than the current Version counts as not
            // done.
            return p != null && p.m_customData.TryGetValue(KeyDone, out v) && v == Version;
        }

        /// <summary>
        /// Every type other than helmet, chest or legs gives null, which MakeTwin treats as not
        /// convertible.
        /// </summary>
        private static string SlotWord(ItemDrop.ItemData.ItemType t)
        {
            switch (t)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return "helmet";
                case ItemDrop.ItemData.ItemType.Chest: return "chest";
                case ItemDrop.ItemData.ItemType.Legs: return "legs";
                default: return null;
            }
        }

        /// <summary>Weights to try, in order, in place of one a class cannot wear.</summary>
        public static ArmorWeight[] TwinOrder(ArmorWeight from)
        {
            // No list contains the weight it starts from, and Plate is never a target. Default
            // covers Cloth and every other value, so cloth tries leather first and then mail.
            switch (from)
            {
                case ArmorWeight.Plate: return new[] { ArmorWeight.Mail, ArmorWeight.Leather, ArmorWeight.Cloth };
                case ArmorWeight.Mail: return new[] { ArmorWeight.Leather, ArmorWeight.Cloth };
                case ArmorWeight.Leather: return new[] { ArmorWeight.Mail, ArmorWeight.Cloth };
                default: return new[] { ArmorWeight.Leather, ArmorWeight.Mail };
            }
        }

        private static bool Open(string prefab)
        {
            // Prefabs that ArmorSets does not know count as open; known ones count only while
            // their set is on.
            ArmorSets.Def s = ArmorSets.Get(prefab);
            return s == null || ArmorSets.IsOn(s);
        }

        /// <summary>Prefabs of a weight for a slot up to the given tier, highest tier first.</summary>
        public static List<string> TwinPrefabs(ItemDrop.ItemData.ItemType type, ArmorWeight weight, int tier)
        {
            List<string> list = new List<string>();
            // Index into each tier's helmet, chest and legs triple; any other item type gives -1
            // and so an empty list.
            int slot = type == ItemDrop.ItemData.ItemType.Helmet ? 0 : type == ItemDrop.ItemData.ItemType.Chest ? 1 : type == ItemDrop.ItemData.ItemType.Legs ? 2 : -1;
            string[][] row;
            // Plate has no row in Twins, so asking for plate prefabs gives an empty list.
            if (slot < 0 || !Twins.TryGetValue(weight, out row))
            {
                return list;
            }
            // Starts at the lowest of the requested tier, LootRoller.MaxOpenTier and the row's
            // last index, then walks down. For cloth at tier 4 with a high enough cap, tier 4 is
            // null and is skipped, so the list runs tier 3 to tier 0. A negative tier gives
            // nothing.
            for (int t = Mathf.Min(tier, Mathf.Min(LootRoller.MaxOpenTier, row.Length - 1)); t >= 0; t--)
            {
                if (row[t] != null && Open(row[t][slot]))
                {
                    list.Add(row[t][slot]);
                }
            }
            return list;
        }

        /// <summary>A copy of <paramref name="old"/> as another weight the class can wear, keeping its wear, place, crafter and custom data.</summary>
        public static ItemDrop.ItemData MakeTwin(ItemDrop.ItemData old, ClassDef cls, out string note)
        {
            note = null;
            string slot = SlotWord(old.m_shared.m_itemType);
            ArmorWeight from = ArmorWeights.Of(old);
            // Pieces outside the three slots, or with no weight, are left to the take-off pass.
            if (slot == null || from == ArmorWeight.None)
            {
                return null;
            }
            int tier = Reforge.Tier(old);
            // The first allowed weight in TwinOrder that yields a creatable prefab wins, at the
            // highest tier not above the old one, so a piece can come back at a lower tier when
            // its own tier is missing or switched off.
            foreach (ArmorWeight w in TwinOrder(from))
            {
                if (!ArmorWeights.Allows(cls, w))
                {
                    continue;
                }
                foreach (string prefab in TwinPrefabs(old.m_shared.m_itemType, w, tier))
                {
                    ItemDrop.ItemData twin = ItemCodec.NewItem(prefab, old.m_stack, old.m_quality);
                    // An item that cannot be created falls through to the next lower prefab, then
                    // to the next weight.
                    if (twin == null)
                    {
                        continue;
                    }
                    float maxOld = old.GetMaxDurability(), maxNew = twin.GetMaxDurability();
                    // Wear carries over as a fraction: 60 of 200 is 0.3, which on a twin with a
                    // maximum of 300 gives 90. An old maximum of 0 gives the twin full durability.
                    twin.m_durability = maxOld > 0f ? Mathf.Clamp(old.m_durability / maxOld, 0f, 1f) * maxNew : maxNew;
                    // Equip flag and grid position carry over, so the twin takes the old piece's
                    // place.
                    twin.m_equipped = old.m_equipped;
                    twin.m_gridPos = old.m_gridPos;
                    twin.m_crafterID = old.m_crafterID;
                    twin.m_crafterName = old.m_crafterName;
                    twin.m_worldLevel = old.m_worldLevel;
                    twin.m_pickedUp = old.m_pickedUp;
                    // The twin's own defaults are cleared and all of the old custom data is copied
                    // except its weight entry, so the old piece's weight does not follow the twin.
                    twin.m_customData.Clear();
                    foreach (KeyValuePair<string, string> kv in old.m_customData)
                    {
                        if (kv.Key != "ValheimMMO.ArmorWeight")
                        {
                            twin.m_customData[kv.Key] = kv.Value;
                        }
                    }
                    // Format read back by ConvertedMessage: weight name, colon, slot word.
                    note = ArmorWeights.Name(w) + ":" + slot;
                    return twin;
                }
            }
            return null;
        }

        /// <summary>Converts or takes off everything in <paramref name="inv"/> this character's class cannot wear.</summary>
        public static Plan Convert(Inventory inv, ClassDef cls, bool plateLearned = false)
        {
            Plan plan = new Plan();
            // Only the conversion pass depends on the feature flag; the take-off pass below runs
            // either way.
            if (ArmorWeights.Enabled)
            {
                List<ItemDrop.ItemData> all = inv.GetAllItems();
                // The index loop writes each twin into the same position of the list that
                // GetAllItems returned.
                for (int i = 0; i < all.Count; i++)
                {
                    // Only equipped pieces are considered for conversion.
                    if (all[i].m_equipped && ArmorWeights.Blocks(cls, all[i], plateLearned))
                    {
                        string note;
                        ItemDrop.ItemData twin = MakeTwin(all[i], cls, out note);
                        if (twin != null)
                        {
                            all[i] = twin;
                            plan.Converted.Add(note);
                        }
                    }
                }
            }
            // A fresh pass: anything equipped or in a jewelry slot that is still blocked is
            // unequipped and loses its jewelry slot, but stays in the inventory.
            foreach (ItemDrop.ItemData i in inv.GetAllItems())
            {
                if (i.m_equipped || i.m_customData.ContainsKey("ValheimMMO.JewelrySlot"))
                {
                    if (ArmorWeights.Blocks(cls, i, plateLearned))
                    {
                        i.m_customData.Remove("ValheimMMO.JewelrySlot");
                        i.m_equipped = false;
                        // The shared name token is kept; Message localizes it later.
                        plan.TakenOff.Add(i.m_shared.m_name);
                    }
                }
            }
            if (plan.Changed)
            {
                // Bags are only reorganised after a change, and their overflow is what must be
                // mailed or dropped.
                plan.Overflow = BagMigration.Normalize(inv).Overflow;
            }
            return plan;
        }

        public static string Message(ClassDef cls, IEnumerable<string> names, bool mailed)
        {
            // Names are localized when a localization instance exists, then deduplicated, so
            // pieces that share a display name are listed once.
            string what = string.Join(", ", names.Select(n => Localization.instance != null ? Localization.instance.Localize(n) : n).Distinct().ToArray());
            return "Armor comes in four types now: cloth, leather, mail and plate. " + cls.Name + "s wear " + ArmorWeights.KindsText(cls) + " armor. Taken off, not lost: " + what +
                (mailed ? ". What didn't fit in your bags was mailed to you." : ". They are in your bags.");
        }

        /// <summary>Server side: migrates a character's save when it is selected, before the game loads it.</summary>
        public static bool OnSelect(CharacterData data)
        {
            // Returns true only when a rewritten blob has replaced data.PlayerData.
            if (data == null || data.PlayerData == null || !ArmorWeights.Enabled)
            {
                return false;
            }
            try
            {
                Plan plan;
                string problem;
                // The final true asks MigrateSave to mail the overflow from here.
                byte[] fixedBlob = MigrateSave(data.PlayerData, data.Name, data.PlayerId, true, out plan, out problem);
                if (fixedBlob == null)
                {
                    // A warning is logged only when a reason came back; otherwise the save is left
                    // as it was.
                    if (problem != null)
                    {
                        Plugin.Log.LogWarning("Armor weights: " + data.Name + "'s save was not migrated: " + problem);
                    }
                    return false;
                }
                data.PlayerData = fixedBlob;
                // Outcome counts go to the plugin log and to Log.
                Note(string.Format("{0}: {1} taken off, {2} converted, {3} mailed", data.Name, plan.TakenOff.Count, plan.Converted.Count, plan.Overflow.Count));
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("Armor weights: {0}'s save was not migrated: {1}", data.Name, ex));
                return false;
            }
        }

        /// <summary>
        /// Migrates one player block: the new blob, or null with <paramref name="problem"/> saying why when it was not migrated or did not
        /// read back the same. When <paramref name="deliver"/> is set, what did not fit in the bags is mailed.
        /// </summary>
        public static byte[] MigrateSave(byte[] blob, string name, long playerId, bool deliver, out Plan plan, out string problem)
        {
            Plan made = null;
            int mailIndex = 0;
            problem = null;
            byte[] fixedBlob = SaveSummary.EditInventory(blob, (inv, custom) =>
            {
                string done;
                // The callback skips a character that is already at Version, has no known class,
                // or still carries a legacy bag; in that last case KeyDone stays unset, so the
                // next selection tries again.
                if (custom.TryGetValue(KeyDone, out done) && done == Version)
                {
                    return false;
                }
                string cid;
                ClassDef cls = custom.TryGetValue("ValheimMMO.Class", out cid) ? ClassRegistry.Get(cid) : null;
                if (cls == null)
                {
                    return false;
                }
                if (inv.GetAllItems().Any(Bags.IsLegacy))
                {
                    return false;
                }
                made = Convert(inv, cls, ArmorWeights.PlateLearned(custom));
                // Marked done inside the edit, so the mark only persists if the edited blob is
                // returned and stored.
                custom[KeyDone] = Version;
                if (made.Converted.Count > 0)
                {
                    custom[KeyConverted] = string.Join("|", made.Converted.Distinct().ToArray());
                }
                if (made.TakenOff.Count > 0)
                {
                    // A leading "!" marks that some of it was mailed.
                    custom[KeyNotice] = (made.Overflow.Count > 0 ? "!" : "") + string.Join("|", made.TakenOff.Distinct().ToArray());
                    if (made.Overflow.Count > 0)
                    {
                        // A missing or unreadable counter reads as 0. mailIndex keeps the old
                        // value for this run's mail key while the stored value goes up by one:
                        // with no key, this run uses 0 and stores "1".
                        int.TryParse(string.Empty + (custom.TryGetValue(KeyMail, out string prev) ? prev : "0"), out mailIndex);
                        custom[KeyMail] = (mailIndex + 1).ToString();
                    }
                }
                return true;
            }, out string fail);
            // Stays null when the callback never ran Convert.
            plan = made;
            if (fixedBlob == null)
            {
                problem = fail;
                return null;
            }
            // Level, gold and class must match, and the item count must drop by exactly the summed
            // stack sizes of the overflow: 120 items with overflow stacks of 3 and 1 must read
            // back as 116.
            SaveSummary before = SaveSummary.Inspect(blob), after = SaveSummary.Inspect(fixedBlob);
            int mailed = made.Overflow.Sum(i => i.m_stack);
            if (after.Level != before.Level || after.Gold != before.Gold || after.ClassId != before.ClassId || after.Items != before.Items - mailed)
            {
                problem = string.Format("it read back differently (level {0}->{1}, copper {2}->{3}, items {4}->{5}, {6} mailed)",
                    before.Level, after.Level, before.Gold, after.Gold, before.Items, after.Items, mailed);
                return null;
            }
            if (deliver && made.Overflow.Count > 0)
            {
                // Without the mail server the whole migration is refused rather than dropping
                // overflow, and the unchanged save is retried on a later selection.
                if (!MailServer.Active)
                {
                    problem = "the mailbox isn't open yet";
                    return null;
                }
                // The class is taken from the edited save for the explanation text.
                Mail(name, playerId, mailIndex, ClassRegistry.Get(after.ClassId), made);
            }
            return fixedBlob;
        }

        /// <summary>Mails what did not fit in any bag, kept whole. Returns how many mails were sent.</summary>
        public static int Mail(string name, long playerId, int index, ClassDef cls, Plan plan)
        {
            // Each overflow item is packed whole; when Describe cannot read it, a plain entry with
            // the prefab name, or "?", still carries the packed data.
            List<StoredItem> list = plan.Overflow.Select(i =>
            {
                string data = StoredItem.Pack(i);
                string err;
                return StoredItem.Describe(data, out err, false) ?? new StoredItem { Data = data, Prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : "?", Name = "Item", Stack = i.m_stack, Quality = 1 };
            }).ToList();
            string because = "Armor comes in four types now: cloth, leather, mail and plate. " + (cls != null ? cls.Name + "s wear " + ArmorWeights.KindsText(cls) + " armor" : "Each class wears only some of them") + ". The attached pieces were taken off because of it and your bags were full. Nothing is lost: keep them for a friend, sell them or store them.";
            int mails = 0;
            // The player id keys the mail, and the name is used only when the id is 0.
            string key = playerId != 0 ? playerId.ToString() : name;
            // Items go out in pages of MailServer.MaxItems: 12 items at 5 per page give three
            // mails, and no overflow sends nothing.
            for (int m = 0; m * MailServer.MaxItems < list.Count; m++)
            {
                List<StoredItem> page = list.Skip(m * MailServer.MaxItems).Take(MailServer.MaxItems).ToList();
                // Each delivery key joins player, migration run and page; a mail counts only when
                // Deliver returns a result.
                if (MailServer.Deliver(name, "Postmaster", Subject, because, 0, page, 0, true, "armor:" + key + ":" + index + ":" + m) != null)
                {
                    mails++;
                }
            }
            return mails;
        }

        /// <summary>In world: says what became of the armor, once per player; migrates here only when this process is the server.</summary>
        private static Player _checked;
        public static void ClientCheck(Player p, ClassDef cls)
        {
            // Comparing against the last Player object handled keeps the work to once per player
            // instance; only the legacy-bag case below resets it.
            if (p == null || cls == null || p == _checked)
            {
                return;
            }
            _checked = p;
            bool said = false;
            // A notice from the server path is shown once and removed; said is set even when no
            // text results.
            if (p.m_customData.TryGetValue(KeyConverted, out string conv))
            {
                p.m_customData.Remove(KeyConverted);
                string text = ConvertedMessage(cls, conv.Split('|'));
                if (text != null)
                {
                    p.Message(MessageHud.MessageType.Center, text);
                }
                said = true;
            }
            if (p.m_customData.TryGetValue(KeyNotice, out string nt))
            {
                p.m_customData.Remove(KeyNotice);
                // The "!" prefix written by MigrateSave means the overflow went by mail.
                bool mismended = nt.StartsWith("!");
                string[] names = nt.TrimStart('!').Split('|').Where(n => n.Length > 0).ToArray();
                if (names.Length > 0)
                {
                    p.Message(MessageHud.MessageType.Center, Message(cls, names, mismended));
                }
                said = true;
            }
            // Once a notice has been shown, nothing is migrated here this time, because the server
            // path stored KeyDone along with that notice.
            if (said)
            {
                return;
            }
            if (Done(p) || !ArmorWeights.Enabled)
            {
                return;
            }
            // Migrates live only when there is no network or this process is the server.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                return;   // the server fixes the save; this is a last resort only in the same process
            }
            Inventory inv = p.GetInventory();
            if (inv.GetAllItems().Any(Bags.IsLegacy))
            {
                // Clearing _checked lets a later call try again once the legacy bags are gone.
                _checked = null;
                return;
            }
            Plan plan = new Plan();
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].m_equipped)
                {
                    ItemDrop.ItemData off = all[i];
                    if (ArmorWeights.Blocks(cls, off, ArmorWeights.PlateLearned(p.m_customData)))
                    {
                        string note;
                        ItemDrop.ItemData twin = MakeTwin(off, cls, out note);
                        if (twin != null)
                        {
                            // Unequipping the old piece and equipping the twin keeps the player's
                            // equipment in step with the list slot.
                            p.UnequipItem(off, false);
                            all[i] = twin;
                            p.EquipItem(twin, false);
                            plan.Converted.Add(note);
                        }
                    }
                }
            }
            // The matches are collected first, because unequipping changes the m_equipped flag
            // that the filter reads.
            foreach (ItemDrop.ItemData it in all.Where(it => (it.m_equipped || it.m_customData.ContainsKey("ValheimMMO.JewelrySlot")) && ArmorWeights.Blocks(cls, it, ArmorWeights.PlateLearned(p.m_customData))).ToList())
            {
                it.m_customData.Remove("ValheimMMO.JewelrySlot");
                p.UnequipItem(it, false);
                plan.TakenOff.Add(it.m_shared.m_name);
            }
            if (plan.Changed)
            {
                plan.Overflow = BagMigration.Normalize(inv).Overflow;
            }
            // Inventory.Changed is called by reflection with two false arguments, and the call is
            // skipped when the method is not found.
            AccessTools.Method(typeof(Inventory), "Changed", null, null)?.Invoke(inv, new object[] { false, false });
            foreach (ItemDrop.ItemData i in plan.Overflow)
            {
                // In the world there is no mail, so the overflow is dropped just in front of the
                // player and slightly above the ground.
                ItemDrop.DropItem(i, i.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            }
            // Marked done even when nothing changed, so this check does not repeat for the
            // character.
            p.m_customData[KeyDone] = Version;
            Note(string.Format("{0}: migrated here, {1} taken off, {2} dropped", p.GetPlayerName(), plan.TakenOff.Count, plan.Overflow.Count));
            // Both messages are joined into one centre message, converted pieces first.
            string msg = plan.Converted.Count > 0 ? ConvertedMessage(cls, plan.Converted) : null;
            if (plan.TakenOff.Count > 0)
            {
                msg = (msg != null ? msg + " " : "") + Message(cls, plan.TakenOff, false);
            }
            if (msg != null)
            {
                p.Message(MessageHud.MessageType.Center, msg);
            }
        }

        /// <summary>Plugin log plus the recent lines in <see cref="Log"/>.</summary>
        private static void Note(string line)
        {
            Plugin.Log.LogInfo("Armor weights: " + line);
            // Lines carry a UTC time of day, and the list keeps only the newest 40 by dropping the
            // oldest.
            Log.Add(string.Format("{0:HH:mm:ss} {1}", System.DateTime.UtcNow, line));
            if (Log.Count > 40)
            {
                Log.RemoveAt(0);
            }
        }
    }
}
