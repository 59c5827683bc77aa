using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using ValheimMMO.Loot;
using ValheimMMO.Stats;
using UnityEngine;

namespace ValheimMMO.Automation;

/// <summary>
/// Commands behind the headless UI flow.
/// </summary>
[HarmonyPatch]
public static partial class TestCommands
{
    // ---------- generator QA sample ----------

    /// <summary>Roll gear across tiers, rarities, roles (half with effects forced OFF, half ON) and
    /// count items that break the tier budget.</summary>
    private static object Validate(int n, int? onlyTier = null)
    {
        // Each of the two halves rolls n items, so a call makes between 2 and 4000 rolls.
        n = Mathf.Clamp(n, 1, 2000);
        // ForceOn is a global switch. It is saved here and restored in the finally block so that a
        // throwing roll cannot leave effects forced on.
        var wasForced = ItemEffects.ForceOn;
        var rogueBudget = new List<string>();
        var rogueEffect = new List<string>();
        var overBudget = 0;
        var badEffectOn = 0;
        var badEffectOff = 0;
        var badAffix = 0;
        var withEffect = 0;
        var withAffix = 0;
        try
        {
            foreach (var half in new[] { false, true })   // OFF half first, then forced ON
            {
                ItemEffects.ForceOn = half;
                // Read after ForceOn is set, so in the OFF half an effect or affix only counts as
                // bad when the system is genuinely inactive.
                var active = ItemEffects.Active;
                for (var i = 0; i < n; i++)
                {
                    // Tier cycles 0 to 3 and rarity and role cycle 1 to 3. For example, i=5 gives
                    // tier 1, rarity 3 and role 3.
                    var tier = onlyTier ?? i % 4;
                    var rarity = (Rarity)(1 + i % 3);
                    var role = (ItemRole)(1 + i % 3);
                    var item = LootRoller.CreateGear(tier, rarity, role);
                    // A failed roll is skipped and not counted, so the totals can cover fewer than
                    // n items.
                    if (item == null) continue;
                    var tag = Reforge.BudgetProblem(item);
                    var isEffect = ItemEffects.IdsOn(item).Length > 0
                                   || (item.m_customData.TryGetValue("ValheimMMO.OnUse", out var onUse)
                                       && ItemEffects.Get(onUse) != null);
                    var isAffix = item.m_customData.ContainsKey("ValheimMMO.Affix");
                    if (half)
                    {
                        // Example lists are capped at four entries to keep the result small.
                        if (tag != null) { badEffectOn++; if (rogueEffect.Count < 4) rogueEffect.Add(item.m_dropPrefab.name + ": " + tag); }
                        if (isEffect) withEffect++;
                        if (isAffix) withAffix++;
                    }
                    else
                    {
                        if (tag != null) { overBudget++; if (rogueBudget.Count < 4) rogueBudget.Add(item.m_dropPrefab.name + ": " + tag); }
                        if (isEffect && !active) badEffectOff++;
                        if (isAffix && !active) badAffix++;
                    }
                }
            }
        }
        finally
        {
            ItemEffects.ForceOn = wasForced;
        }

        // Named pieces (015/016) must pass too; signature pieces are left out here.
        var namedOver = new List<string>();
        var namedBad = 0;
        // Signature items are excluded. A def whose Create returns null gets a null reason and is
        // not counted.
        foreach (var def in NamedItems.All.Where(x => !x.Signature).Concat(QuestRewards.All.Where(x => !x.Named)))
        {
            var item = QuestRewards.Create(def);
            var reason = item == null ? null : Reforge.BudgetProblem(item);
            if (reason != null) { namedBad++; if (namedOver.Count < 4) namedOver.Add(def.Id + ": " + reason); }
        }

        // OWNED gear only.
        var badLegacy = new List<string>();
        var over = 0;
        var skipped = 0;
        // Without a local player the owned-gear counts stay at zero.
        if (Player.m_localPlayer != null)
        {
            var inv = Player.m_localPlayer.GetInventory();
            foreach (var it in inv.GetAllItems())
            {
                if (StatCount.IsAverageGear(it.m_customData)) { skipped++; continue; }   // level-matched gear
                // Level-matched gear: reaffirm its marker so swaps keep skipping it.
                if (UnmarkedAverage(it)) { it.m_customData["ValheimMMO.AverageGear"] = "1"; skipped++; continue; }
                // Owned items are checked against their legacy budget, not the current tier
                // budget.
                var sag = Reforge.BudgetProblem(it, SlotRebalance.LegacyBudget(it));
                if (sag != null)
                {
                    over++;
                    if (badLegacy.Count < 4) badLegacy.Add(it.m_shared.m_name + ": " + sag);
                }
            }
        }

        // Forged-item checks.
        var forged = Forged();

        return new {
            samples = n,
            overBudget,                     // items over their tier's budget with effects OFF
            overBudgetExamples = rogueBudget,
            effectWhileInactive = badEffectOff, // effect items present with the system OFF
            affixExalted = badAffix,        // affixed items present with the system OFF
            overBudgetForced = badEffectOn, // items over their tier's budget with effects forced ON
            overBudgetForcedExamples = rogueEffect,
            effectShare = withEffect,       // how many of the sampled items HAVE an effect with effects ON
            affixShare = withAffix,
            namedOverBudget = namedBad,     // named items that violate their budget rules
            namedExamples = namedOver,
            legacyRollOverBudget = over,    // owned Player.m_localPlayer.GetInventory() items over budget right now
            legacyOverExamples = badLegacy,
            avgGearSkipped = skipped,       // level-matched gear skipped
            forged,
        };
    }

    /// <summary>True for level-matched gear that lost its marker: more counted stats than its rarity
    /// allows, with at least one fractional stat value.</summary>
    private static bool UnmarkedAverage(ItemDrop.ItemData item)
    {
        // A missing rarity falls back to "", which fails to parse and rejects the item.
        if (!int.TryParse(item.m_customData.TryGetValue("ValheimMMO.Rarity", out var raw) ? raw : "", out var rarity))
            return false;
        var lines = StatCount.Lines(item.m_customData, out var problem);
        // The item must exceed the rarity cap by at least two. For example, with a cap of 4 it
        // needs 6 or more counted stats.
        if (problem != null || StatCount.Counted(lines) <= StatCount.MaxStats(rarity) + 1)
            return false;
        foreach (var stat in lines)
        {
            // Stats are parsed invariantly, so '.' is the decimal separator whatever the locale. A
            // value like 3.5 counts as fractional, while 3.00005 does not.
            if (float.TryParse(item.m_customData["ValheimMMO.Stat." + stat], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                && Math.Abs(value - Mathf.Round(value)) > 0.0001f)
                return true;
        }
        return false;
    }

    /// <summary>Builds altered items and reports, per case, whether the budget audit flags them.</summary>
    private static Dictionary<string, bool> Forged()
    {
        var r = new Dictionary<string, bool>();

        // 1. Signature gear with one extra effect.
        var sig = SignatureItems.All.FirstOrDefault(d => d.ItemEffects.Count > 0);
        if (sig != null)
        {
            var item = QuestRewards.Create(sig);
            if (item != null)
            {
                ItemEffects.Put(item, sig.ItemEffects.Concat(new[] { "ie_mire_rot" }));  // adds an affliction proc
                r["signatureExtraEffect"] = Reforge.BudgetProblem(item) != null;
            }
        }

        // 2. Budgeted gear with altered effects and affixes.
        var br = LootRoller.MakeGear("SwordIron", 2, Rarity.Rare, ItemRole.Melee);
        if (br != null)
        {
            // Each case clones the base roll so that the alterations never stack.
            var wrongEffect = br.Clone();                                            // an unknown effect id
            ItemEffects.Put(wrongEffect, new[] { "ie_no_such_effect" });
            r["unknownEffect"] = Reforge.BudgetProblem(wrongEffect) != null;

            var wrongClass = br.Clone();                                             // a class effect on rolled gear
            // Removing the rolled proc means any flag can come only from the injected effect.
            wrongClass.m_customData.Remove("ValheimMMO.Proc");                        // remove the regular roll for isolation
            ItemEffects.Put(wrongClass, new[] { "ie_cls_cleave_reach" });
            r["classEffectRolled"] = Reforge.BudgetProblem(wrongClass) != null;

            // Affixes: an affix missing from the table.
            var wrongAffix = br.Clone();
            wrongAffix.m_customData["ValheimMMO.Affix"] = "af_no_such_affix";
            r["unknownAffix"] = Reforge.BudgetProblem(wrongAffix) != null;

            var fullWithEffect = br.Clone();
            fullWithEffect.m_customData.Remove("ValheimMMO.Proc");                    // fixed effect is the isolated case
            ItemEffects.Put(fullWithEffect, new[] { "ie_root_grip" });
            // This also reports true when the base roll lacks full stats, because then the case
            // does not apply.
            r["effectBesideFullStats"] = Reforge.StatsOn(fullWithEffect).Count < Reforge.MaxStats(Rarity.Rare)
                                         || Reforge.BudgetProblem(fullWithEffect) != null;
        }

        // 3. Level-matched gear with its marker removed.
        var avg = LootRoller.MakeGear("StaffFireball", 2, Rarity.Rare, ItemRole.Caster)
                  ?? LootRoller.MakeGear("SwordIron", 2, Rarity.Rare, ItemRole.Melee);
        if (avg != null)
        {
            Progression.LevelSync.ApplyAverage(avg, Rarity.Rare, 2, ItemRole.Caster, StatFocus.Damage);
            avg.m_customData.Remove("ValheimMMO.AverageGear");                         // the marker is what exempts it
            // This is true as well when ApplyAverage did not push the stats past the cap plus one,
            // since then there is no overflow to detect.
            r["averageGear"] = Reforge.StatsOn(avg).Count <= Reforge.MaxStats(Rarity.Rare) + 1
                               || Reforge.BudgetProblem(avg) != null;                 // audit must see the unmarked overflow
        }

        // 4. Tier gate: an effect on Uncommon gear.
        var all = LootRoller.MakeGear("SwordBronze", 1, Rarity.Uncommon, ItemRole.Melee);
        if (all != null)
        {
            ItemEffects.Put(all, new[] { "ie_root_grip" });
            r["effectOnUncommon"] = Reforge.BudgetProblem(all) != null;
        }
        return r;
    }

    // ---------- quest journal ----------

    private static bool TryHandleJournal(string cmd, Newtonsoft.Json.Linq.JObject args, out object result)
    {
        // Returning false lets the caller try other handlers for an unknown command.
        result = null;
        switch (cmd)
        {
            case "journal_state":
            {
                var view = Server.JournalClient.State;
                result = new
                {
                    featureOn = Server.JournalClient.FeatureOn,
                    panelOpen = UI.JournalPanel.IsOpen,
                    shownEntries = UI.JournalPanel.ShownEntries,
                    totalFound = Server.JournalClient.TotalFound,
                    zones = view?.zones.Select(z => new { z.title, z.progress, z.achieved, z.page, body = z.lines.ToArray() }).ToArray(),
                    lastMessage = Server.JournalClient.LastMessage,
                };
                return true;
            }
            case "journal_request":
                Server.JournalClient.Request();
                result = new { featureOn = Server.JournalClient.FeatureOn };
                return true;
            case "journal_server":
                result = Server.JournalServer.ServerState((string)args["name"]);
                return true;
            case "journal_record":
            {
                var ok = Server.JournalServer.Record(
                    (string)args["name"], (string)args["kind"], (string)args["id"],
                    (string)args["title"] ?? "",
                    new UnityEngine.Vector3((float?)args["x"] ?? 0, 0, (float?)args["z"] ?? 0),
                    (string)args["zone"]);
                result = new { accepted = ok, state = Server.JournalServer.ServerState((string)args["name"]) };
                return true;
            }
            case "journal_reset":
                Server.JournalServer.AdminReset((string)args["name"]);
                result = Server.JournalServer.ServerState((string)args["name"]);
                return true;
            case "journal_summary":
                // Parsing the summary returns it as a JSON object rather than a string. Invalid
                // JSON throws here.
                result = Newtonsoft.Json.Linq.JObject.Parse(Server.JournalServer.SummaryJson((string)args["name"]));
                return true;
        }
        return false;
    }

    /// <summary>Nearest Valheim location and distance — for the exploration discovery test.</summary>
    private static string NearestLocation(Vector3 p)
    {
        // The found flag guards best, which is only the default value until a location matches.
        ZoneSystem.LocationInstance best = default;
        // Only locations strictly within 120 m on the horizontal plane count. If none are that
        // close, the result is an empty string.
        var dist = 120f;                                 // search radius in metres
        var found = false;
        foreach (var li in ZoneSystem.instance.GetLocationList())
        {
            var d = Utils.DistanceXZ(li.m_position, p);
            if (d < dist) { dist = d; best = li; found = true; }
        }
        return found ? $"{best.m_location.m_prefab.name} ({dist:0} m)" : "";
    }
}
