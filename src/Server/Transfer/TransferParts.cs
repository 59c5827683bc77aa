using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Bank;
using ValheimMMO.Loot;
using ValheimMMO.Mounts;
using ValheimMMO.Pets;
using ValheimMMO.Pvp;
using ValheimMMO.Sailing;

namespace ValheimMMO.Server.Transfer
{
    // The per feature pieces of a character's state, which Transfer moves as one
    // package. They are not unified: each system keeps its own shape, so moving a
    // character takes calling each of them.
    public static class TransferParts
    {
        private const string Bound = "ValheimMMO.BoundTo";

        // The character's state as one JObject, keyed by the part's name.
        public static JObject Export(string name, string account)
        {
            var state = new JObject();

            var accounts = BankServer.TransferExport(name);
            if (accounts != null) state["bank"] = JObject.FromObject(accounts);

            var rep = ReputationServer.Find(name, false);
            if (rep != null) state["reputation"] = JObject.FromObject(rep);

            var rested = RestedServer.TransferExport(name);
            if (rested != null) state["rested"] = JObject.FromObject(rested);

            var discovery = DiscoveryServer.SetOf(name);
            // Sorted so the same set always exports the same array.
            if (discovery.Count > 0) state["discovery"] = new JArray(discovery.OrderBy(x => x).Cast<object>().ToArray());

            try
            {
                // If the pets read succeeds and the mounts read throws, pets stay exported while
                // riding and mounts are absent.
                var pets = JObject.FromObject(PetServer.AdminInfo(name));
                state["pets"] = pets["pets"] ?? new JArray();
                var mounts = JObject.FromObject(MountServer.AdminInfo(name, account));
                state["riding"] = (int?)mounts["tier"] ?? 0;
                state["mounts"] = mounts["owned"] ?? new JArray();
            }
            catch (Exception e) when (e is ArgumentException || e is NullReferenceException || e is InvalidOperationException)
            {
                Plugin.Log.LogWarning("Transfers: pets/mounts of " + name + " not read: " + e.Message);
            }

            int tier = SailingServer.TierOf(name);
            // A zero tier is left out; Import treats a missing sailing value as 0 and grants
            // nothing.
            if (tier > 0) state["sailing"] = tier;

            var store = PvpServer.Data;
            if (store != null)
            {
                if (store.Chars.TryGetValue(name, out PvpServer.CharRec honor)) state["honor"] = JObject.FromObject(honor);
                var sold = store.Sold.Where(s => string.Equals(s.Owner, name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (sold.Count > 0) state["pvpGear"] = JArray.FromObject(sold);
            }

            var drops = LegendaryDrops.Drops
                .Where(d => string.Equals(d.Owner, name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (drops.Count > 0) state["legendaries"] = JArray.FromObject(drops);

            return state;
        }

        // Apply the parts to the character's new home under the new account.
        public static void Import(string name, string account, long playerId, string oldName, JObject parts)
        {
            if (parts == null) return;

            if (parts["bank"] is JObject accounts)
            {
                var bank = accounts.ToObject<BankAccount>();
                // When the bank is bound to the character's name, a rename leaves the
                // entries naming the old one. Rename those too.
                if (!string.Equals(oldName, name, StringComparison.OrdinalIgnoreCase))
                    foreach (var it in bank.Items)
                        if (it.Data != null && it.Data.TryGetValue(Bound, out string who) && string.Equals(who, oldName, StringComparison.OrdinalIgnoreCase))
                            it.Data[Bound] = name;
                BankServer.TransferImport(name, account, bank);
            }

            if (parts["reputation"] is JObject rep)
                ReputationServer.TransferImport(name, rep.ToObject<RepRecord>());

            if (parts["rested"] is JObject rested)
                RestedServer.TransferImport(name, rested.ToObject<RestedServer.Entry>());

            // Discovery is the player's id's. Kept even when empty.
            if (parts["discovery"] is JArray names)
                DiscoveryServer.TransferImport(name, playerId,
                    names.Select(t => (string)t).Where(s => !string.IsNullOrEmpty(s)));

            // Ownership is granted one item at a time and only ever upwards, so having
            // what he has does nothing and never strips tiers added since.
            foreach (string id in (parts["pets"] as JArray ?? new JArray()).Select(t => (string)t).Where(s => !string.IsNullOrEmpty(s)))
            {
                try { PetServer.AdminGrant(name, id, false); }
                catch (ArgumentException e) { Plugin.Log.LogWarning("Transfers: pet " + id + " for " + name + ": " + e.Message); }
            }

            int riding = (int?)parts["riding"] ?? 0;
            try
            {
                // The tier is only granted when higher than the current one, so it never lowers
                // it. A failure here also skips the listed mounts, since both share one try.
                if (riding > 0 && riding > MountServer.TierOf(name))
                    MountServer.AdminGrant(name, riding, null, false);
                foreach (string m in (parts["mounts"] as JArray ?? new JArray()).Select(t => (string)t).Where(s => !string.IsNullOrEmpty(s)))
                    MountServer.AdminGrant(name, -1, m, false);
            }
            catch (ArgumentException e) { Plugin.Log.LogWarning("Transfers: riding for " + name + ": " + e.Message); }

            int sailing = (int?)parts["sailing"] ?? 0;
            try { if (sailing > 0) SailingServer.AdminGrant(name, sailing); }
            catch (ArgumentException e) { Plugin.Log.LogWarning("Transfers: sailing for " + name + ": " + e.Message); }

            var store = PvpServer.Data;
            if (store != null)
            {
                bool dirty = false;
                // Replaces any honor record already held under the new name.
                if (parts["honor"] is JObject honor) { store.Chars[name] = honor.ToObject<PvpServer.CharRec>(); dirty = true; }
                // Sales are matched by Serial, so importing the same package twice adds nothing;
                // each new sale is reassigned to the new name.
                foreach (var s in (parts["pvpGear"] as JArray ?? new JArray()).Select(t => t.ToObject<PvpServer.Sale>()).Where(s => s != null && !string.IsNullOrEmpty(s.Serial)))
                    if (!store.Sold.Any(x => x.Serial == s.Serial))
                    {
                        s.Owner = name;
                        store.Sold.Add(s);
                        dirty = true;
                    }
                // Saved only when a record or sale was actually added.
                if (dirty) PvpServer.Save();
            }

            if (parts["legendaries"] is JArray drops)
                LegendaryDrops.TransferImport(drops.Select(t => t.ToObject<LegendaryDrops.Drop>()).ToList(), name);
        }

        // Clears the bank, rested state, discovery, honor and legendary ownership kept under the
        // character's name. Does not remove the pets and mounts.
        public static void Forget(string name)
        {
            BankServer.Reset(name);
            // Reputation and sailing are also left as they are.
            RestedServer.TransferImport(name, null);
            DiscoveryServer.TransferImport(name, 0, null);
            var store = PvpServer.Data;
            // Saved only when a record existed.
            if (store != null && store.Chars.Remove(name)) PvpServer.Save();
            LegendaryDrops.TransferForget(name);
        }

        // --- the character's file, off disk -------------------------------------------

        // Swaps the ownership mark on the character's own items, copying the bytes before
        // and after the inventory through unchanged. Null when the inventory does not read
        // back consistently.
        public static byte[] Rebind(byte[] playerData, string from, string to, out int changed)
        {
            changed = 0;
            if (playerData == null) return null;

            var pkg = new ZPackage(playerData);
            // Player data below version 33 is refused with null, since the fixed fields skipped
            // next are only assumed for those versions.
            if (pkg.ReadInt() < 33) return null;              // below what this assumes
            // These reads only advance the position past the fields that precede the inventory, so
            // start lands on its first byte.
            pkg.ReadSingle(); pkg.ReadSingle(); pkg.ReadSingle(); pkg.ReadSingle();
            pkg.ReadString();
            pkg.ReadSingle();
            int start = pkg.GetPos();

            var inv = new Inventory("transfer", null, 8, 40);
            inv.Load(pkg);
            int tail = pkg.GetPos();

            // The raw item count stored after the inventory version must match what Load kept;
            // otherwise rewriting would silently drop items, so null is returned instead.
            if (CountRaw(playerData, start, tail) != inv.GetAllItems().Count) return null;

            foreach (var it in inv.GetAllItems())
                if (it.m_customData.TryGetValue(Bound, out string who) && string.Equals(who, from, StringComparison.OrdinalIgnoreCase))
                {
                    it.m_customData[Bound] = to;
                    changed++;
                }
            // The original array itself is returned, not a copy, when no item carries the old
            // name.
            if (changed == 0) return playerData;              // not his

            // The saved inventory may differ in length from the original, which is why the bytes
            // around it are spliced rather than patched in place.
            var out2 = new ZPackage();
            inv.Save(out2);
            byte[] newInv = out2.GetArray();

            // Example: start 100, new inventory 500 bytes, original 1000 bytes with tail 550 gives
            // 100 + 500 + 450 = 1050 bytes.
            var dst = new byte[start + newInv.Length + (playerData.Length - tail)];
            Buffer.BlockCopy(playerData, 0, dst, 0, start);
            Buffer.BlockCopy(newInv, 0, dst, start, newInv.Length);
            Buffer.BlockCopy(playerData, tail, dst, start + newInv.Length, playerData.Length - tail);
            // Confirm the rebuilt image still reads the same item count as the original.
            return SaveSummary.Inspect(dst).Items == SaveSummary.Inspect(playerData).Items ? dst : null;
        }

        /// <summary>
        /// Assumes the inventory block begins with a version int followed by the item count; end is
        /// not read.
        /// </summary>
        private static int CountRaw(byte[] data, int start, int end)
        {
            var pkg = new ZPackage(data);
            pkg.SetPos(start);
            pkg.ReadInt(); // version
            return pkg.ReadInt();
        }
    }
}
