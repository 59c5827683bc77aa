/*
 * Moves one hero's per-character server records between shards as a single JSON object. Export
 * asks each subsystem for the records of a name and stores them under fixed keys, Import reads the
 * same keys back and hands each value to its subsystem, and Forget calls a reset for each of those
 * records on this shard. Import skips any key that is absent or holds the wrong JSON kind, so a
 * partial object is accepted. The home flag tells several subsystems whether they are merging on
 * the hero's home shard or on a visit. A new key needs matching code in all three methods.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Bank;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Dungeons;
using ValheimMMO.Finder;
using ValheimMMO.Loot;
using ValheimMMO.Pvp;
using ValheimMMO.Quests;
using ValheimMMO.Raids;

namespace ValheimMMO.Server.Visit {
  public static class VisitParts {


    /// <summary>
    /// Optional records are written only when they exist or are non-empty. Owner, killer and victim
    /// names are matched ignoring case.
    /// </summary>
    public static Newtonsoft.Json.Linq.JObject Export (string name) {
      var out_ = new Newtonsoft.Json.Linq.JObject();                                          // Per-character records that follow the hero: bank/reputation/rested.
      var acc = BankServer.TransferExport(name); if (acc != null) out_["bank"] = Newtonsoft.Json.Linq.JObject.FromObject(acc);
      var rep = ReputationServer.Find(name, false); if (rep != null) out_["reputation"] = Newtonsoft.Json.Linq.JObject.FromObject(rep);
      var rest = RestedServer.TransferExport(name); if (rest != null) out_["rested"] = Newtonsoft.Json.Linq.JObject.FromObject(rest);
      // Sorting makes the same set serialize in the same order each time.
      var disc = DiscoveryServer.SetOf(name); if (disc.Count > 0) out_["discovery"] = new Newtonsoft.Json.Linq.JArray(disc.OrderBy(x => x).Cast<object>().ToArray());
      var pvp = PvpServer.Data; if (pvp != null) {                                            // PvP honor + gear sold
        if (pvp.Chars.TryGetValue(name, out var honor)) out_["honor"] = Newtonsoft.Json.Linq.JObject.FromObject(honor);
        var sold = pvp.Sold.Where(s => string.Equals(s.Owner, name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (sold.Count > 0) out_["pvpGear"] = Newtonsoft.Json.Linq.JArray.FromObject(sold);
      }
      var legs = LegendaryDrops.Drops.Where(d => string.Equals(d.Owner, name, StringComparison.OrdinalIgnoreCase)).ToList(); // Unique-drop ownership follows the hero.
      if (legs.Count > 0) out_["legendaries"] = Newtonsoft.Json.Linq.JArray.FromObject(legs);
      // These four keys, and groupCaps, are written even when the store holds nothing for the
      // name.
      out_["dungeons"] = Newtonsoft.Json.Linq.JObject.FromObject(DungeonServer.Lockouts.ExportOf(name));
      out_["raids"]    = Newtonsoft.Json.Linq.JObject.FromObject(RaidServer.ExportSaves(name));
      out_["worldBosses"] = Newtonsoft.Json.Linq.JObject.FromObject(WorldEvents.WorldEventServer.ExportLockouts(name));
      // A kill is exported when the hero is either the killer or the victim, so the same kill can
      // travel with two heroes. Import de-duplicates it.
      if (pvp != null) { var kills = pvp.Kills.Where(k => string.Equals(k.Killer, name, StringComparison.OrdinalIgnoreCase) || string.Equals(k.Victim, name, StringComparison.OrdinalIgnoreCase)).ToList(); if (kills.Count > 0) out_["pvpKills"] = Newtonsoft.Json.Linq.JArray.FromObject(kills); }
      var fig = Puzzles.PuzzleServer.ExportOf(name); if (fig.Count > 0) out_["puzzles"] = Newtonsoft.Json.Linq.JObject.FromObject(fig);
      out_["groupCaps"] = Newtonsoft.Json.Linq.JObject.FromObject(GroupQuestServer.ExportCaps(name)); // Group quest caps follow the hero, so swapping worlds can't reset them.
      var fho = Professions.FishingGameServer.ExportHour(name); if (fho != null) out_["fishing"] = fho; // Fishing cooldown follows the hero.
      var fpn = FinderServer.PenaltyLeft(name); if (fpn > 0) out_["finderPenalty"] = fpn;
      var dsr = BgServer.DeserterLeft(name); if (dsr > 0) out_["bgDeserter"] = dsr;          // The battleground queue lockout keeps its remaining seconds across the swap.
      var luck = LegendaryDrops.LuckOf(name); if (luck > 0f) out_["luck"] = luck;            // Luck follows the hero.
      var car = VisitCarry.Export(name); if (car != null) out_["carry"] = car;               // Carried records follow the hero too.
      return out_;
    }


    /// <summary>
    /// A null object does nothing. Each key is handled on its own, so one missing key does not stop
    /// the others.
    /// </summary>
    public static void Import (string name, string account, long playerId, Newtonsoft.Json.Linq.JObject parts, bool home) {
      if (parts == null) return;
      if (parts["bank"] is Newtonsoft.Json.Linq.JObject bank) BankServer.TransferImport(name, account, bank.ToObject<BankAccount>());
      if (parts["reputation"] is Newtonsoft.Json.Linq.JObject rep) ReputationServer.TransferImport(name, rep.ToObject<RepRecord>());
      if (!home && parts["rested"] is Newtonsoft.Json.Linq.JObject rst) RestedServer.TransferImport(name, rst.ToObject<RestedServer.Entry>()); // Rested is only taken in on a visit, not on the home shard.
      if (parts["discovery"] is Newtonsoft.Json.Linq.JArray disc) {
        var incoming = disc.Select(t => (string)t).Where(s => !string.IsNullOrEmpty(s));
        // On the home shard the incoming names are joined with the local set before the import, so
        // a name known only locally is kept. On a visit only the incoming set is passed.
        if (home) incoming = incoming.Concat(DiscoveryServer.SetOf(name));
        DiscoveryServer.TransferImport(name, playerId, incoming);
      }
      var pvp = PvpServer.Data;                                                                // Honor replaces the record here; gear sold and kills carry over, de-duplicated.
      if (pvp != null) {
        var changed = false;
        // The incoming honor record overwrites whatever this shard held for the name.
        if (parts["honor"] is Newtonsoft.Json.Linq.JObject honor) { pvp.Chars[name] = honor.ToObject<PvpServer.CharRec>(); changed = true; }
        // A missing or non-array pvpGear key becomes an empty array. Sales without a serial are
        // dropped. A serial already sold here is skipped, and a new sale is re-owned by the
        // arriving name.
        foreach (var s in (parts["pvpGear"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).Select(t => t.ToObject<PvpServer.Sale>()).Where(s => s != null && !string.IsNullOrEmpty(s.Serial))) {
          if (!pvp.Sold.Any(x => x.Serial == s.Serial)) { s.Owner = name; pvp.Sold.Add(s); changed = true; }
        }
        foreach (var k in (parts["pvpKills"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).Select(t => t.ToObject<PvpServer.KillRec>()).Where(k => k != null)) { // De-duplicated by stamp and parties.
          if (!pvp.Kills.Any(x => x.At == k.At && string.Equals(x.Killer, k.Killer, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Victim, k.Victim, StringComparison.OrdinalIgnoreCase))) { pvp.Kills.Add(k); changed = true; }
        }
        // Saving happens once, and only when something was added or replaced.
        if (changed) PvpServer.Save();
      }
      if (parts["puzzles"] is Newtonsoft.Json.Linq.JObject pz) Puzzles.PuzzleServer.ImportOf(name, pz.ToObject<Dictionary<string, long>>(), home);
      if (parts["groupCaps"] is Newtonsoft.Json.Linq.JObject gcp) GroupQuestServer.ImportCaps(name, gcp.ToObject<Dictionary<string, long[]>>(), home);
      if (parts["fishing"] is Newtonsoft.Json.Linq.JObject fho) Professions.FishingGameServer.ImportHour(name, fho, home);
      // Casting a missing token to long? gives null, so the pattern fails and the local penalty
      // stays. For example, an incoming 300 against a local 120 sets 300, while an incoming 60
      // leaves the 120.
      if ((long?)parts["finderPenalty"] is long fpn) { if (fpn > FinderServer.PenaltyLeft(name)) FinderServer.SetPenalty(name, fpn); } // Longer lockout wins across shards.
      // Both sides are compared in seconds, but SetDeserter is given the value divided by 60, so
      // 600 seconds becomes 10f.
      if ((long?)parts["bgDeserter"] is long dsr) { if (dsr > BgServer.DeserterLeft(name)) BgServer.SetDeserter(name, dsr / 60f); }
      // Unlike the two lockouts above, luck overwrites the local value without comparing it.
      if ((float?)parts["luck"] is float luk) LegendaryDrops.SetLuck(name, luk);
      if (parts["carry"] is Newtonsoft.Json.Linq.JObject car) VisitCarry.Import(name, car);
      if (parts["legendaries"] is Newtonsoft.Json.Linq.JArray legs) LegendaryDrops.TransferImport(legs.Select(t => t.ToObject<LegendaryDrops.Drop>()).Where(d => d != null).ToList(), name); // Ownership comes along.
      if (parts["dungeons"] is Newtonsoft.Json.Linq.JObject dg) DungeonServer.Lockouts.ImportOf(name, dg.ToObject<DungeonServer.Lockouts.Store>(), home);
      if (parts["raids"] is Newtonsoft.Json.Linq.JObject rd) RaidServer.ImportSaves(name, rd.ToObject<Dictionary<string, Dictionary<string, long>>>(), home);
      if (parts["worldBosses"] is Newtonsoft.Json.Linq.JObject wb) WorldEvents.WorldEventServer.ImportLockouts(name, wb.ToObject<Dictionary<string, int>>(), home);
    }


    /// <summary>
    /// Resets, for the name, every record Export writes, and also the chat state.
    /// </summary>
    public static void Forget (string name) {
      BankServer.Reset(name);
      // Rested and discovery get no reset call here. Their TransferImport is called with null
      // instead, with player id 0 for discovery.
      RestedServer.TransferImport(name, null);
      DiscoveryServer.TransferImport(name, 0, null);
      ReputationServer.Forget(name);
      var pvp = PvpServer.Data;
      // The non-short-circuit | runs all three removals even when an earlier one already found
      // something. With || a successful Chars.Remove would skip clearing Sold and Kills. The data
      // is saved if any removal found a match.
      if (pvp != null && (pvp.Chars.Remove(name) | pvp.Sold.RemoveAll(s => string.Equals(s.Owner, name, StringComparison.OrdinalIgnoreCase)) > 0 | pvp.Kills.RemoveAll(k => string.Equals(k.Killer, name, StringComparison.OrdinalIgnoreCase) || string.Equals(k.Victim, name, StringComparison.OrdinalIgnoreCase)) > 0)) PvpServer.Save();
      DungeonServer.Lockouts.ForgetOf(name);
      RaidServer.ClearSaves(name);
      WorldEvents.WorldEventServer.ClearLockouts(name);
      Puzzles.PuzzleServer.ForgetDone(name);
      GroupQuestServer.ForgetCaps(name);
      Professions.FishingGameServer.ForgetHour(name);
      FinderServer.ClearPenalty(name);
      BgServer.SetDeserter(name, 0f);
      // Luck is only written when it is above zero.
      if (LegendaryDrops.LuckOf(name) > 0f) LegendaryDrops.SetLuck(name, 0f);
      LegendaryDrops.TransferForget(name);                                                     // The legendaries Export carried are no longer bound here.
      VisitCarry.Forget(name);
      Social.ChatServer.Forget(name);
    }
  }
}
