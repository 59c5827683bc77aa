/*
 * Routes each item dropped by a kill to where it should go. Legendary and Discovery party handling
 * get the first claim on each item, and an item either accepts is skipped. The rest goes to the
 * local loot window when solo or free-for-all. Otherwise it goes to a roll among soft reservers,
 * to a Need/Greed roll or the master looter's pile for Rare and above, or else to the next
 * round-robin member through GiveTo.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Party;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// The single point every kill's loot passes through once it exists. Solo, it goes straight to
    /// the window; in a group it goes through the mode's rules; in a Master Loot group it waits in
    /// the looter's pile.
    /// </summary>
    public static class LootDistributor
    {
        public static void Distribute(Player killer, List<ItemDrop.ItemData> items, Vector3 position)
        {
            foreach (ItemDrop.ItemData item in items)
            {
                if (LegendaryDrops.DistributeInParty(item, position))
                    continue;

                if (Discovery.DistributeInParty(item, position))
                    continue;

                // Reservers are looked up only in party modes other than free-for-all and master
                // looter, and stay null otherwise, so the reserve branch cannot fire there.
                List<PartyMember> reservers = PartyManager.InParty && PartyManager.Mode != LootMode.FreeForAll && PartyManager.Mode != LootMode.MasterLooter ? SoftReserve.ReserversOf(item) : null;
                // Branch order matters: reservations are checked before rarity, so a reserved item
                // below Rare is still rolled among its reservers.
                if (!PartyManager.InParty || PartyManager.Mode == LootMode.FreeForAll)
                    LootWindow.Add(item, position);
                else if (reservers != null && reservers.Count > 0)
                    LootRolls.Start(item, position, reservers);
                else if (PartyManager.Mode == LootMode.NeedGreed && LootRoller.GetRarity(item) >= LootRarity.Rare)
                    LootRolls.Start(item, position);
                else if (PartyManager.Mode == LootMode.MasterLooter && LootRoller.GetRarity(item) >= LootRarity.Rare)
                    MasterLoot.Add(item);
                else
                    GiveTo(PartyManager.NextRoundRobin(position), item, position);
            }
        }

        public static void GiveTo(PartyMember member, ItemDrop.ItemData item, Vector3 position)
        {
            // A null member or the local player means the item goes into this client's own loot
            // window.
            if (member == null || PartyManager.Self(member))
            {
                LootWindow.Add(item, position);
                return;
            }
            // Simulated members only get an announcement, and the item is sent nowhere.
            if (member.Simulated)
            {
                LootRolls.Announce(member.Name + " receives " + ItemCodec.DisplayName(item));
                return;
            }
            // Real members receive the packed item through a routed RPC to their peer, followed by
            // the same announcement.
            ZRoutedRpc.instance.InvokeRoutedRPC(member.PeerId, "ValheimMMO_LootAward", ItemCodec.Pack(item));
            LootRolls.Announce(member.Name + " receives " + ItemCodec.DisplayName(item));
        }
    }
}
