/*
 * Runs after each good save: diffs the finished quest ids against the previous summary, groups the
 * newly finished event quests by event and chain, and grants an event's cosmetic once every quest
 * of one of those chains is done.
 */
namespace ValheimMMO.Events;

using System.Collections.Generic;
using System.Linq;
using Cosmetics;
using Quests;
using Server;

// Earnable cosmetics: when a good save shows an event's quest chain newly finished, the server grants that event's cosmetic on the account. Legacy characters and seasons that aren't open get none.
public static class EventRewards
{
    public static void OnGoodSave(long peer, string account, string name, SaveSummary before, SaveSummary now)
    {
        if (now == null || account == null || !CosmeticsServer.Active) { return; }
        // With no earlier summary, every finished event quest counts as new.
        HashSet<string> had = before?.QuestsDone ?? new HashSet<string>();
        List<string> gained = now.QuestsDone.Where(id => SeasonalEvents.IsEventQuest(id) && !had.Contains(id)).ToList();
        if (gained.Count == 0) { return; }
        foreach (EventDef ev in SeasonalEvents.Data.events)
        {
            if (string.IsNullOrEmpty(ev.cosmetic) || ev.quests.Count == 0) { continue; }
            HashSet<int> chains = new HashSet<int>();
            // Only chains holding a fresh completion are checked, so a chain completed in an
            // earlier save is not granted again here.
            foreach (string id in gained) { if (SeasonalEvents.Parse(id, out string set, out int c, out _) && set == ev.id) { chains.Add(c); } }
            foreach (int c in chains)
            {
                List<string> chain = SeasonalEvents.ChainIds(ev, c);
                if (!chain.All(now.QuestsDone.Contains)) { continue; }
                // A gained quest unknown to QuestManager marks the season as not open.
                if (gained.Where(chain.Contains).Any(id => QuestManager.Get(id) == null)) { Plugin.Log.LogInfo($"Events: {name} shows {ev.id} {c} done, but that season isn't open: no {ev.cosmetic}"); continue; }
                if (CharacterServer.IsLegacyName(name)) { SeasonalEvents.SendMessage(peer, $"{ev.name}: every quest done! Legacy characters don't unlock event cosmetics, though."); continue; }
                // A failed grant sends no message.
                if (!CosmeticsServer.Grant(account, ev.cosmetic, $"{ev.name} {c} ({name})")) { continue; }
                string cname = CosmeticCatalog.Get(ev.cosmetic)?.Name ?? ev.cosmetic;
                SeasonalEvents.SendMessage(peer, $"{ev.name}: you earned the {cname}! Wear it from the character window: Collection, Cosmetics.");
            }
        }
    }
}
