using System.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Server;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Moves armor into the rebalanced slots. Each character's save is edited once, marked by a
    /// 'done' entry in the save's custom data. The same edit hands out the starter kit. Kit pieces
    /// that do not fit in the bags are mailed once the edited save reads back as the same character.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    public static class SlotRebalance
    {
        /// <summary>Per-player mark: the save has been changed.</summary>
        public const string KeyDone = "ValheimMMO.SlotRebalance";
        /// <summary>Notice mark cleared from the save and from the local player.</summary>
        public const string KeyNotice = "ValheimMMO.SlotRebalanceNotice";
        /// <summary>Per-item mark: this piece sits in a slot the rebalance moved.</summary>
        public const string KeyItem = "ValheimMMO.Rebal";
        /// <summary>Mail subject for the kit.</summary>
        public const string KitSubject = "Your armor for the new slots";

        /// <summary>
        /// Time.time after which Tick does its next pass, so the notice work runs at most once a
        /// second.
        /// </summary>
        static float _next;

        /// <summary>
        /// A piece the new slots move: an item type with an old share that is not jewelry, a weapon
        /// or one of the new armor pieces.
        /// </summary>
        public static bool InChangedSlot(ItemDrop.ItemData item)
        {
            // Only the chest, legs, helmet and shoulder types have an old share. Items of those
            // types that count as jewelry, weapons or new armor pieces are left out.
            return item != null && SlotShares.OldOf(item.m_shared.m_itemType) != null
                && !Jewelry.IsJewelry(item) && !item.IsWeapon() && !ArmorPieces.IsPiece(item);
        }

        /// <summary>True when the item has no rebalance mark.</summary>
        public static bool LegacyBudget(ItemDrop.ItemData item)
        {
            // Items outside the moved slots never get the mark, so they read as legacy too. A null
            // item reads as not legacy.
            return item != null && !item.m_customData.ContainsKey(KeyItem);
        }
        /// <summary>Marks an item that sits in one of the slots the rebalance moved.</summary>
        public static void Mark(ItemDrop.ItemData item)
        {
            if (InChangedSlot(item)) item.m_customData[KeyItem] = "1";
        }

        /// <summary>True if the custom data holds the 'done' mark.</summary>
        public static bool Done(System.Collections.Generic.IDictionary<string, string> custom)
        {
            // Only the exact value "1" counts. Null data or any other value means not done.
            return custom != null && custom.TryGetValue(KeyDone, out var v) && v == "1";
        }

        /// <summary>
        /// Rewrites a character's save: sets the done mark and hands out the starter kit in a single
        /// edit. A read that fails changes nothing.
        /// </summary>
        public static bool OnSelect(CharacterData data, bool kitHandedOut = false)
        {
            if (data?.PlayerData == null) return false;
            try
            {
                var added = 0;
                var first = false;
                var kit = false;
                System.Collections.Generic.List<ItemDrop.ItemData> kitMail = null;
                var edited = SaveSummary.EditInventory(data.PlayerData, (inv, custom) =>
                {
                    // True only for a save without the done mark, which then gets it in this same
                    // edit.
                    first = !Done(custom);
                    if (first) custom[KeyDone] = "1";
                    // The notice mark is dropped on every pass, even when the save was already
                    // done.
                    custom.Remove(KeyNotice);
                    // A kit that was handed out in another way is only recorded.
                    if (kitHandedOut && !custom.ContainsKey("ValheimMMO.StarterKit")) { custom["ValheimMMO.StarterKit"] = "1"; custom["ValheimMMO.StarterPieces"] = "1"; kit = true; }
                    else kit = ArmorPieces.GiveStarterKit(inv, custom, out added, out kitMail);
                    return first | kit;
                }, out var error);
                // The save stays untouched here. A null result is only logged when an error came
                // back.
                if (edited == null)
                {
                    if (error != null) Plugin.Log.LogWarning($"Slot rebalance: {data.Name}'s save was not changed: {error}");
                    return false;
                }
                // The rewrite is only trusted if the result reads back as the character it was.
                var before = SaveSummary.Inspect(data.PlayerData);
                var after = SaveSummary.Inspect(edited);
                // Counts stack sizes, not item entries.
                var mailed = kitMail == null ? 0 : kitMail.Sum(x => x.m_stack);
                // Level, gold and class must match, and the item count may move by the kit alone.
                // For example, 30 items, with 4 pieces added and 1 mailed, must read back as 33.
                if (after.Level != before.Level || after.Gold != before.Gold || after.ClassId != before.ClassId
                    || after.Items != before.Items + added - mailed)
                {
                    Plugin.Log.LogWarning($"Slot rebalance: {data.Name}'s save read back differently (items {before.Items}->{after.Items}, {added} starter pieces, {mailed} mailed), left as it was");
                    return false;
                }
                // Sent only once the save has read back correctly.
                if (mailed > 0)
                {
                    // Returning keeps the old save, so neither the done mark nor the kit is kept,
                    // and the whole edit runs again on a later select.
                    if (!ValheimMMO.Social.MailServer.Active)
                    {
                        // Nowhere to post yet, so the save is left as it was.
                        Plugin.Log.LogWarning($"Slot rebalance: {data.Name}'s save was not changed: the mailbox isn't open yet");
                        return false;
                    }
                    // Mail goes out before the save is replaced. If it throws, the catch keeps the
                    // old save.
                    MailKit(data.Name, data.PlayerId, kitMail);
                }
                // Every earlier return leaves PlayerData as it was.
                data.PlayerData = edited;
                Plugin.Log.LogInfo($"Slot rebalance: {data.Name}:" + (first ? " first pass" : "") + (kit ? $", {added} starter pieces given, {mailed} items mailed" : ""));
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Slot rebalance: {data.Name}'s save was not changed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Posts the items from the Postmaster, MailServer.MaxItems to a mail. Each mail is keyed by
        /// the player id, or the name when there is none, and its page. Returns the mails sent.
        /// </summary>
        public static int MailKit(string name, long playerId, System.Collections.Generic.List<ItemDrop.ItemData> items)
        {
            var stored = items.Select(i =>
            {
                // When Describe returns null, a plain holder carries the packed data with the
                // prefab name (or "?") and quality 1.
                var data = ValheimMMO.Social.StoredItem.Pack(i);
                var holder = ValheimMMO.Social.StoredItem.Describe(data, out _, false);
                if (holder == null)
                    holder = new ValheimMMO.Social.StoredItem { Data = data,
                        Prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : "?",
                        Name = "Item", Stack = i.m_stack, Quality = 1 };
                return holder;
            }).ToList();
            // A player id of 0 means none, so the name keys the mails.
            var account = playerId != 0 ? playerId.ToString() : name;
            var sent = 0;
            // With 5 per mail, 12 items go out as pages 0 to 2 holding 5, 5 and 2. An empty list
            // sends nothing and returns 0.
            for (var page = 0; page * ValheimMMO.Social.MailServer.MaxItems < stored.Count; page++)
            {
                var slice = stored.Skip(page * ValheimMMO.Social.MailServer.MaxItems).Take(ValheimMMO.Social.MailServer.MaxItems).ToList();
                // Only deliveries that return a result are counted, so the count can be lower than
                // the number of pages.
                if (ValheimMMO.Social.MailServer.Deliver(name, "Postmaster", KitSubject,
                        "Armor has four new slots: shoulders, feet, hands and wrists. Every adventurer gets a piece for each empty one. Your bags were full, so here they are: wear them in the character menu (K).",
                        0, slice, 0, system: true, once: $"starterkit:{account}:{page}") != null) sent++;
            }
            return sent;
        }
        /// <summary>
        /// Once a second, shows the starter kit message left on the local player, clears the notices,
        /// and sets the done mark where this machine is the server.
        /// </summary>
        public static void Tick()
        {
            // Runs every frame, before the throttle and even with no local player.
            StarterKitNet.ClientTick();
            var local = Player.m_localPlayer;
            if (local == null || Time.time < _next) return;
            _next = Time.time + 1f;
            string say = null;
            // Both notices are removed whether or not a message was shown, so each one is shown
            // once.
            if (local.m_customData.TryGetValue("ValheimMMO.StarterKitNotice", out var kit)) say = ArmorPieces.KitMessage(kit);
            local.m_customData.Remove("ValheimMMO.StarterKitNotice");
            local.m_customData.Remove(KeyNotice);
            if (say != null) local.Message(MessageHud.MessageType.Center, say);
            // Only a game with no ZNet instance, or the server, sets the done mark on the live
            // player.
            if (!Done(local.m_customData) && (ZNet.instance == null || ZNet.instance.IsServer()))
                local.m_customData[KeyDone] = "1";
        }
    }
}
