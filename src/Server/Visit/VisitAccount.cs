using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Cosmetics;
using ValheimMMO.Dungeons;
using ValheimMMO.Guilds;
using ValheimMMO.Mounts;
using ValheimMMO.Party;
using ValheimMMO.Pets;
using ValheimMMO.Progression;
using ValheimMMO.Sailing;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Server.Visit
{
    /// <summary>The account side of a visit: keys, account progress, pets, mounts, riding and
    /// sailing tiers, wardrobe, cosmetics, the worn look and the guild badge, carried at each
    /// step of the journey.</summary>
    public static class VisitAccount
    {
        /// <summary>
        /// A non-array gives an empty list. Null or empty entries are dropped, and duplicates too,
        /// keeping the order of first appearance.
        /// </summary>
        private static List<string> Strings(JToken t) =>
            (t as JArray ?? new JArray()).Select(x => (string)x).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
        /// <summary>
        /// Any failure reading pets or mounts gives an empty list. Arrive reads them directly, so
        /// a failure there propagates, and in Leave it means taking nothing back.
        /// </summary>
        private static string[] PetsOf(string name)
        {
            try { return Strings(JObject.FromObject(PetServer.AdminInfo(name))["pets"]).ToArray(); } catch (Exception) { return new string[0]; }
        }
        private static string[] MountsOf(string name, string account)
        {
            try { return Strings(JObject.FromObject(MountServer.AdminInfo(name, account))["owned"]).ToArray(); } catch (Exception) { return new string[0]; }
        }

        /// <summary>What a traveller takes along when leaving home: keys, account progress and
        /// everything the account owns.</summary>
        public static void Export(JObject parts, string name, string account)
        {
            // Every key the character has.
            parts["keys"] = new JArray(ProgressionKeys.KeysOf(name).Cast<object>().ToArray());
            // Account progress the keys do not carry.
            var tape = AccountProgress.VisitExport(account);
            // The account part is written only when present. Readers test it with "is JObject", so
            // an absent one is skipped.
            if (tape != null) parts["account"] = tape;
            // Pets, mounts, tiers, wardrobe and cosmetics owned at home.
            parts["petsOwned"] = new JArray(PetsOf(name).Cast<object>().ToArray());
            parts["ridingTier"] = MountServer.TierOf(name);
            parts["mountsOwned"] = new JArray(MountsOf(name, account).Cast<object>().ToArray());
            parts["sailingTier"] = SailingServer.TierOf(name);
            parts["wardrobe"] = new JArray(TransmogServer.WardrobeOf(account, name).OrderBy(x => x).Cast<object>().ToArray());
            parts["cosmetics"] = new JArray(CosmeticsServer.VisitUnlocks(account).Cast<object>().ToArray());
            // Their look at home, and the guild their labels show.
            parts["worn"] = CosmeticsServer.VisitWorn(name);
            var badge = GuildServer.VisitBadge(name);
            if (badge != null) parts["guild"] = badge;
        }

        /// <summary>At the door: the visitor gets the keys and account progress it brought, and
        /// whatever it owns at home is added to what it already owns here.</summary>
        public static void Arrive(VisitHost.Visitor v, JObject parts)
        {
            string name = v.Name, account = v.Account;
            ProgressionKeys.SetKeys(name, Strings(parts["keys"]), false);
            if (parts["account"] is JObject tape) AccountProgress.VisitOverlay(account, tape);
            // Ownership is additive: keep what they have and add what the journey carried.
            var before = new JObject { ["pets"] = new JArray(Strings(JObject.FromObject(PetServer.AdminInfo(name))["pets"]).Cast<object>().ToArray()), ["mounts"] = new JArray(Strings(JObject.FromObject(MountServer.AdminInfo(name, account))["owned"]).Cast<object>().ToArray()), ["wardrobe"] = new JArray(TransmogServer.WardrobeOf(account, name).Cast<object>().ToArray()), ["cosmetics"] = new JArray(CosmeticsServer.VisitUnlocks(account).Cast<object>().ToArray()) };
            v.Use["before"] = before;
            // What they brought from home, so it is never counted back as earned when they
            // return.
            v.Use["home"] = new JObject { ["pets"] = parts["petsOwned"] ?? new JArray(), ["mounts"] = parts["mountsOwned"] ?? new JArray(),
                ["wardrobe"] = parts["wardrobe"] ?? new JArray(), ["cosmetics"] = parts["cosmetics"] ?? new JArray() };
            // Only what is missing is granted. An ArgumentException skips that one item and the
            // rest still go through; other exceptions propagate.
            foreach (string p in Strings(parts["petsOwned"]).Except(Strings(before["pets"])))
                try { PetServer.AdminGrant(name, p, false); } catch (ArgumentException) { }
            foreach (string m in Strings(parts["mountsOwned"]).Except(Strings(before["mounts"])))
                try { MountServer.AdminGrant(name, -1, m, false); } catch (ArgumentException) { }
            // A missing tier reads as 0. Unlike TakeHome, nothing here compares it with the
            // current tier.
            try { MountServer.AdminGrant(name, ((int?)parts["ridingTier"]).GetValueOrDefault(), null, false); } catch (ArgumentException) { }
            try { SailingServer.AdminGrant(name, ((int?)parts["sailingTier"]).GetValueOrDefault()); } catch (ArgumentException) { }
            var gave = Strings(parts["wardrobe"]).Except(Strings(before["wardrobe"])).ToList();
            // AdminChange is only called with a non-empty list.
            if (gave.Count > 0) TransmogServer.AdminChange(account, name, gave, false);
            foreach (string c in Strings(parts["cosmetics"]).Except(Strings(before["cosmetics"])))
                try { CosmeticsServer.AdminGrant(account, c, false); } catch (ArgumentException) { }
            CosmeticsServer.VisitSetWorn(name, (string)parts["worn"] ?? "");
            GuildServer.VisitBadge(name, parts["guild"] as JObject);
        }

        /// <summary>Leaving: what the traveller earned while away. A cosmetic, a pet or a mount
        /// owned before the crossing or brought from home is never counted as an earning.</summary>
        public static void AddEarned(VisitHost.Visitor v, JObject parts)
        {
            string name = v.Name, account = v.Account;
            // Keys go back as the whole current set, not a difference.
            parts["keys"] = new JArray(ProgressionKeys.KeysOf(name).Cast<object>().ToArray());
            var acct = AccountProgress.VisitExport(account);
            if (acct != null) parts["account"] = acct;
            var before = v.Use["before"] as JObject ?? new JObject();
            var home = v.Use["home"] as JObject ?? new JObject();
            // Example: before [a], home [b], now [a, b, c] gives [c].
            List<string> New(IEnumerable<string> now, string key) => now.Except(Strings(before[key])).Except(Strings(home[key])).ToList();
            parts["petsEarned"] = new JArray(New(PetsOf(name), "pets").Cast<object>().ToArray());
            parts["mountsEarned"] = new JArray(New(MountsOf(name, account), "mounts").Cast<object>().ToArray());
            parts["wardrobeEarned"] = new JArray(New(TransmogServer.WardrobeOf(account, name), "wardrobe").Cast<object>().ToArray());
            parts["cosmeticsEarned"] = new JArray(New(CosmeticsServer.VisitUnlocks(account), "cosmetics").Cast<object>().ToArray());
            // Tiers are sent as they stand now, and TakeHome only ever raises them.
            parts["ridingTier"] = MountServer.TierOf(name);
            parts["sailingTier"] = SailingServer.TierOf(name);
            // The look on the way home: what they put on in the meantime comes back to them.
            parts["worn"] = CosmeticsServer.VisitWorn(name);
        }

        /// <summary>Back home: what the journey earned is applied to the home character and
        /// account.</summary>
        public static void TakeHome(string name, string account, JObject parts)
        {
            // Null parts apply nothing.
            if (parts == null) return;
            if (parts["keys"] is JArray keys) ProgressionKeys.SetKeys(name, Strings(keys), true);
            if (parts["account"] is JObject tape) AccountProgress.VisitMerge(account, tape);
            // What the journey earned is added and never removed: ownership union, capacity max.
            foreach (string p in Strings(parts["petsEarned"]).Except(PetsOf(name)))
                try { PetServer.AdminGrant(name, p, false); } catch (ArgumentException) { }
            foreach (string m in Strings(parts["mountsEarned"]).Except(MountsOf(name, account)))
                try { MountServer.AdminGrant(name, -1, m, false); } catch (ArgumentException) { }
            int ridt = ((int?)parts["ridingTier"]).GetValueOrDefault(), saiT = ((int?)parts["sailingTier"]).GetValueOrDefault();
            // Tiers only rise: home riding 3 with 2 brought back stays 3.
            try { if (ridt > MountServer.TierOf(name)) MountServer.AdminGrant(name, ridt, null, false); } catch (ArgumentException) { }
            try { if (saiT > SailingServer.TierOf(name)) SailingServer.AdminGrant(name, saiT); } catch (ArgumentException) { }
            var gave = Strings(parts["wardrobeEarned"]).Except(TransmogServer.WardrobeOf(account, name)).ToList();
            if (gave.Count > 0) TransmogServer.AdminChange(account, name, gave, false);
            foreach (string c in Strings(parts["cosmeticsEarned"]).Except(CosmeticsServer.VisitUnlocks(account)))
                try { CosmeticsServer.AdminGrant(account, c, false); } catch (ArgumentException) { }
            // The look they wore while away, at home again.
            if (parts["worn"] != null) CosmeticsServer.VisitSetWorn(name, (string)parts["worn"] ?? "");
        }

        /// <summary>The visitor leaves this host: what it gained here beyond what it had on
        /// arrival is taken back, and its caches are forgotten.</summary>
        public static void Leave(VisitHost.Visitor v)
        {
            string name = v.Name, account = v.Account;
            var before = v.Use["before"] as JObject ?? new JObject();
            // Items brought from home were granted after the "before" snapshot, so they are taken
            // back here too.
            foreach (string p in PetsOf(name).Except(Strings(before["pets"])))
                try { PetServer.AdminGrant(name, p, true); } catch (ArgumentException) { }
            foreach (string m in MountsOf(name, account).Except(Strings(before["mounts"])))
                try { MountServer.AdminGrant(name, -1, m, true); } catch (ArgumentException) { }
            // Tiers are not in the snapshot. Both go to 0 whatever this host had before.
            try { MountServer.AdminGrant(name, 0, null, false); } catch (ArgumentException) { }
            try { SailingServer.AdminGrant(name, 0); } catch (ArgumentException) { }
            var got = TransmogServer.WardrobeOf(account, name).Except(Strings(before["wardrobe"])).ToList();
            if (got.Count > 0) TransmogServer.AdminChange(account, name, got, true);
            foreach (string c in CosmeticsServer.VisitUnlocks(account).Except(Strings(before["cosmetics"])))
                try { CosmeticsServer.AdminGrant(account, c, true); } catch (ArgumentException) { }
            CosmeticsServer.VisitSetWorn(name, ""); // nothing stays worn here
            // Nothing of theirs stays on this shard: progress, keys, badge and the caches.
            AccountProgress.VisitOverlay(account, null);
            ProgressionKeys.SetKeys(name, null, false);
            GuildServer.VisitBadge(name, null);
            PetServer.ForgetCharacter(name);
            MountServer.ForgetCharacter(name);
            SailingServer.ForgetCharacter(name);
        }
    }

    /// <summary>Administration of the crossing: list visits, force a return, simulate a
    /// crash, force a world event and hold checkpoints.</summary>
    public static class VisitAdmin
    {
        /// <summary>
        /// Each command calls exactly one of ok or fail.
        /// </summary>
        public static void Run(string cmd, JObject a, Action<object> ok, Action<string> fail)
        {
            // "id" stands in for a missing "name". wev_force also reads "id" as the event id.
            string name = (string)a["name"] ?? (string)a["id"] ?? "";
            string by = (string)a["by"] ?? "admin";
            switch (cmd)
            {
                case "visits":
                    // One limit, 50 when absent, applies to both lists.
                    ok(new { homes = VisitHome.State(((int?)a["limit"]).GetValueOrDefault(50)), hosting = VisitHost.State(((int?)a["limit"]).GetValueOrDefault(50)),
                             staged = VisitCommit.State() });
                    break;
                // With no home record for the name here, the name is treated as a visitor hosted
                // here. A null reason means success.
                case "visit_return": { string why = VisitHome.ActiveFor(name) == null && VisitHome.Find(name) == null ? VisitHost.ForceHome(name, by) : VisitHome.ForceReturn(name, by); if (why != null) fail(why); else ok(new { ok = true }); break; }
                case "visit_crash": VisitHost.SimulateCrash(name); ok(new { ok = true, note = "No checkpoint goes home until visit_hub_loss {on: false}; home takes the character back when its lease runs out." }); break;
                case "wev_force":
                {
                    string wk = (string)a["kind"] ?? "boss";
                    string wid = (string)a["id"];
                    string wh = (string)a["host"];
                    float ww = (float?)a["warn"] ?? 600f;
                    string why = ValheimMMO.WorldEvents.WorldEventSync.Force(wk, wid, wh, ww);
                    if (why != null) fail(why); else ok(new { ok = true });
                    break;
                }
                case "visit_hub_loss":
                    // Only an explicit false clears the fault. A missing "on" or any other value
                    // holds checkpoints.
                    VisitHost.FaultAt = a["on"]?.ToObject<bool?>() == false ? "" : "hold_checkpoints";
                    ok(new { visitHubFaultAt = VisitHost.FaultAt });
                    break;
                default: fail("unknown command"); break;
            }
        }
    }
}
