using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.Social;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// When a staff stops being a weapon, the character keeps it as a trinket version that any class can equip
    /// and cast.
    ///
    /// Staffs in a character's saved inventory become their trinket when the character is selected, and the
    /// crafting recipes of retired staffs are turned off.
    /// </summary>
    [HarmonyPatch]
    public static class StaffMigration
    {
        // The trinket a retired staff becomes.
        public static readonly Dictionary<string, string> Retired = new Dictionary<string, string>
        {
            { "StaffShield", "svalinn_shard" },
            { "StaffSkeleton", "helknuckle" },
            { "StaffGreenRoots", "hoddmimir_heartroot" },
            { "StaffRedTroll", "ironwood_trolltooth" },
            { "StaffSpiritCaller", "fylgja_lantern" },
            { "StaffFrostOrbs", "hearthfrost_orb" },
        };

        /// <summary>
        /// Recent migration lines, kept for display. Note caps the list at 40 and drops the oldest
        /// first.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        public static bool IsRetired(string prefab)
        {
            return prefab != null && Retired.ContainsKey(prefab);
        }

        public static bool IsRetired(ItemDrop.ItemData item)
        {
            // A staff is recognised by its drop prefab name. An item with no drop prefab is never
            // retired.
            return item != null && IsRetired(item.m_dropPrefab != null ? item.m_dropPrefab.name : null);
        }

        /// <summary>The trinket a retired staff becomes.</summary>
        public static QuestRewards.Def TrinketFor(string prefab)
        {
            string named;
            if (prefab == null || !Retired.TryGetValue(prefab, out named))
                return null;
            return NamedItems.Get(named);
        }

        /// <summary>
        /// The trinket item made for a retired staff.
        /// </summary>
        public static ItemDrop.ItemData Replacement(string prefab)
        {
            return QuestRewards.Create(TrinketFor(prefab), 0);
        }

        /// <summary>
        /// A reward to give instead of a retired staff: its trinket. Null for anything else.
        /// </summary>
        public static ItemDrop.ItemData Remap(string prefab)
        {
            if (!IsRetired(prefab))
                return null;

            ItemDrop.ItemData made = Replacement(prefab);
            if (made != null)
                Note("remapped " + prefab + " to " + NamedItems.DefOf(made)?.Id);
            return made;
        }

        // ---- Recipes ---------------------------------------------------------

        /// <summary>
        /// No crafting recipe for a thing that is no longer a weapon: the ObjectDB still knows it, so turn it off.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        private static void ObjectDB_Awake(ObjectDB __instance)
        {
            DisableRecipes(__instance);
        }

        /// <summary>
        /// The recipe list can be filled again after Awake, so retired recipes are turned off here
        /// as well.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        private static void ObjectDB_CopyOtherDB(ObjectDB __instance)
        {
            DisableRecipes(__instance);
        }

        public static int DisableRecipes(ObjectDB db)
        {
            if (db == null || db.m_recipes == null)
                return 0;

            int done = 0;
            foreach (Recipe recipe in db.m_recipes)
                if (recipe != null && recipe.m_item != null
                    && IsRetired(recipe.m_item.name)
                    && recipe.m_enabled)
                {
                    recipe.m_enabled = false;
                    done++;
                }
            return done;
        }

        // ---- A character's bags ----------------------------------------------

        public sealed class Plan
        {
            public List<string> Converted = new List<string>();
            public List<ItemDrop.ItemData> Overflow = new List<ItemDrop.ItemData>();
            /// <summary>
            /// A staff whose trinket couldn't be made stays in the bag and isn't counted here.
            /// </summary>
            public bool Changed { get { return Converted.Count > 0; } }
        }

        /// <summary>
        /// Staffs in a character's bags become their trinket; whatever then has no bag slot is returned as
        /// overflow.
        /// </summary>
        public static Plan Convert(Inventory inv)
        {
            Plan plan = new Plan();
            // GetAllItems returns the inventory's own list. Assigning into it swaps the staff for
            // its trinket in place, at the staff's grid position.
            List<ItemDrop.ItemData> bags = inv.GetAllItems();
            for (int i = 0; i < bags.Count; i++)
            {
                string prefab = bags[i].m_dropPrefab != null ? bags[i].m_dropPrefab.name : null;
                if (!IsRetired(prefab))
                    continue;

                ItemDrop.ItemData replacement = Replacement(prefab);
                if (replacement == null)
                    continue;

                replacement.m_gridPos = bags[i].m_gridPos;
                bags[i] = replacement;
                plan.Converted.Add(prefab + ">" + replacement.m_dropPrefab.name);
            }

            // Normalize runs only when something was swapped. Whatever it can't place becomes the
            // overflow that MigrateSave mails.
            if (plan.Converted.Count > 0)
                plan.Overflow = InventoryExt.BagMigration.Normalize(inv).Overflow;
            return plan;
        }

        /// <summary>
        /// Migrates a selected character's save in place. A save that can't be migrated is logged and left as
        /// it was.
        /// </summary>
        public static bool OnSelect(CharacterData data)
        {
            if (data == null || data.PlayerData == null)
                return false;
            try
            {
                StaffMigration.Plan plan;
                string problem;
                byte[] fixedUp = MigrateSave(data.PlayerData, data.Name, data.PlayerId, true, out plan, out problem);
                if (fixedUp == null)
                {
                    // A null problem means there was nothing to report, so only refusals are
                    // logged.
                    if (problem != null)
                        Plugin.Log.LogWarning("Staffs: " + data.Name + "'s save was not migrated: " + problem);
                    return false;
                }

                // The save is replaced only after a successful migration. A failure or an
                // exception leaves the bytes as they were.
                data.PlayerData = fixedUp;
                Note(string.Format("{0}: {1}; {2} mailed", data.Name,
                    string.Join(", ", plan.Converted.ToArray()), plan.Overflow.Count));
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format(
                    "Staffs: {0}'s save was not migrated: {1}", data.Name, e));
                return false;
            }
        }

        /// <summary>
        /// Counts the letters sent for a save, kept in the save's custom data.
        /// </summary>
        public const string KeyMail = "ValheimMMO.StaffMail";
        public const string Subject = "Your staff became a trinket";

        /// <summary>
        /// Fix one character's save: staffs become their trinket, and anything that has no bag slot is mailed
        /// out when <paramref name="deliver"/> is set. A save whose level, gold, class or item count reads back
        /// differently is refused.
        /// </summary>
        public static byte[] MigrateSave(byte[] blob, string name, long playerId, bool deliver,
                                         out StaffMigration.Plan plan, out string problem)
        {
            Plan made = null;
            int mailIndex = 0;
            problem = null;
            string failure;

            byte[] fixedUp = SaveSummary.EditInventory(blob, delegate(Inventory inv, Dictionary<string, string> custom)
            {
                made = Convert(inv);
                if (!made.Changed)
                    return false;

                if (made.Overflow.Count > 0)
                {
                    string used;
                    int n;
                    // The letter count gives each overflowing migration a fresh mail index.
                    // Example: a stored "2" gives index 2 and stores "3". A missing or unreadable
                    // count gives 0.
                    mailIndex = custom.TryGetValue(KeyMail, out used) && int.TryParse(used, out n) ? n : 0;
                    custom[KeyMail] = (mailIndex + 1).ToString();
                }
                return true;
            }, out failure);

            plan = made;
            if (fixedUp == null)
            {
                problem = failure;
                return null;
            }

            SaveSummary before = SaveSummary.Inspect(blob);
            SaveSummary after = SaveSummary.Inspect(fixedUp);
            int sent = made.Overflow.Sum(i => i.m_stack);
            // Only mailing may change the item count, and only by the stacks sent. Example: with
            // 40 items before and an overflow of one stack of 1, 39 must read back.
            if (after.Level != before.Level || after.Gold != before.Gold
                || after.ClassId != before.ClassId || after.Items != before.Items - sent)
            {
                problem = string.Format(
                    "it read back differently (level {0}->{1}, copper {2}->{3}, items {4}->{5}, {6} mailed)",
                    before.Level, after.Level, before.Gold, after.Gold, before.Items, after.Items, sent);
                return null;
            }

            // Mail goes out only after the check passes, so a refused save sends nothing. With the
            // mailbox closed the old save is kept, so overflow is never taken out of the bags
            // without its letter.
            if (deliver && made.Overflow.Count > 0)
            {
                if (!MailServer.Active)
                {
                    problem = "the mailbox isn't open yet";
                    return null;
                }
                Mail(name, playerId, mailIndex, made);
            }
            return fixedUp;
        }

        /// <summary>
        /// Put a converted character's overflow in its mailbox: one letter per <c>MailServer.MaxItems</c> items.
        /// </summary>
        public static int Mail(string name, long playerId, int index, Plan plan)
        {
            List<StoredItem> cells = plan.Overflow.Select(delegate(ItemDrop.ItemData i)
            {
                string data = StoredItem.Pack(i);
                string shown;
                // An item that Describe can't read is still mailed, carrying its packed data and a
                // plain name.
                StoredItem cell = StoredItem.Describe(data, out shown, false);
                if (cell == null)
                {
                    cell = new StoredItem();
                    cell.Data = data;
                    cell.Prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : "?";
                    cell.Name = "Item";
                    cell.Stack = i.m_stack;
                    cell.Quality = 1;
                }
                return cell;
            }).ToList();

            int sent = 0;
            // Letters are keyed by player id, or by name when the id is 0, plus the mail index and
            // part. Each letter of a migration therefore has its own key.
            string key = playerId != 0 ? playerId.ToString() : name;
            // Example: with MaxItems 4, nine cells make parts 0, 1 and 2, holding 4, 4 and 1.
            for (int part = 0; part * MailServer.MaxItems < cells.Count; part++)
            {
                List<StoredItem> some = cells.Skip(part * MailServer.MaxItems).Take(MailServer.MaxItems).ToList();
                if (MailServer.Deliver(name, "Postmaster", Subject,
                        "Staffs that only summon, ward or weaken are spell trinkets now. Your old staff became the "
                        + "trinket attached: wear it in a Trinket slot of the character menu (K), drag it onto your "
                        + "action bar and use it from there. Every class can use it. It is attached because your "
                        + "bags were full.",
                        0, some, 0, true, "staffs:" + key + ":" + index + ":" + part) != null)
                    sent++;
            }
            // Counts only the letters that Deliver accepted.
            return sent;
        }

        public static Dictionary<string, int> ScanText(string text)
        {
            return StaffCensus.ScanText(text);
        }

        private static void Note(string line)
        {
            Plugin.Log.LogInfo("Staffs: " + line);
            Log.Add(string.Format("{0:HH:mm:ss} {1}", DateTime.UtcNow, line));
            if (Log.Count > 40)
                Log.RemoveAt(0);
        }
    }
}
