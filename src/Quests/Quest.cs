using System;
using System.Globalization;
using ValheimMMO.Merchant;

namespace ValheimMMO.Quests;

/// <summary>One day's instance of a template. Kill and dungeon-boss targets are prefab names or dungeon tier
/// ids (prefab names are stable, unlike the Portuguese display names). Deliver targets are prefab item names.</summary>
internal sealed class Quest
{
    public int Tier;                 // biome tier (1..8): which city hands it out
    public int Day;                  // Valheim environment day it was generated for
    /// <summary>
    /// The slot number fixes the third part of Id, so it has to stay unique per city and day.
    /// </summary>
    public int Index;                // 0 kill, 1 deliver, 2 boss (one of each per city per day)
    public QuestKind Kind;
    public string Target;            // prefab name (Kill/Deliver) or dungeon tier id (DungeonBoss)
    public string TargetName;        // display name, for the list
    public int Required;             // units to kill / deliver
    /// <summary>
    /// For kill quests Progress is only kept on the accepted copy; TodayFor resets it to 0 on
    /// copies that were not accepted.
    /// </summary>
    public int Progress;             // units banked so far (Deliver counts items already given)
    public bool Accepted;            // only accepted quests count progress and can be claimed
    public bool Claimed;             // reward already taken
    public int GoldReward;           // in coins
    public long XpReward;

    /// <summary>Stable per day, city and slot, so the same problem hands out the same quest. Progress and
    /// claimed state are kept separately per player.</summary>
    public string Id => $"{Tier}|{Day}|{Index}";

    /// <summary>
    /// Required is at least 1 for every generated quest, so a freshly accepted quest never starts
    /// out complete.
    /// </summary>
    public bool Complete => Progress >= Required;

    /// <summary>An accepted quest still being worked on (today's or a previous day's). Progress keeps counting
    /// as kills come in, day or no day.</summary>
    public bool Active => Accepted && !Claimed;

    /// <summary>True when this was generated today; false for an accepted quest carried over from an earlier day.</summary>
    public bool FromToday => Day == QuestSystem.CurrentDay();

    public string Title => Kind switch
    {
        QuestKind.Kill => $"Mate {Required}x {TargetName}",
        QuestKind.Deliver => $"Entregue {Required}x {TargetName}",
        QuestKind.DungeonBoss => $"Derrote o boss de dungeon: {TargetName}",
        _ => "",
    };

    /// <summary>Same goal without the count, for places where it loses out to space (the HUD tracker). "Mate
    /// Greyling" kept clipping, and the count already sits next to it there as the live progress.</summary>
    public string ShortTitle => Kind switch
    {
        QuestKind.Kill => TargetName ?? "",
        QuestKind.Deliver => $"Entregar {TargetName}",
        QuestKind.DungeonBoss => $"Boss: {TargetName}",
        _ => "",
    };

    /// <summary>
    /// Accepted and Claimed are not written out: only active quests are stored, and Deserialize
    /// sets Accepted to true.
    /// </summary>
    public string Serialize() => string.Join("|",
        Tier, Day, Index, (int)Kind, Esc(Target), Esc(TargetName), Required, Progress, GoldReward, XpReward.ToString(CultureInfo.InvariantCulture));

    public static Quest Deserialize(string s)
    {
        string[] p = s.Split('|');
        // Fewer than 10 fields or a field that won't parse drops this one entry instead of
        // throwing away the whole stored list.
        if (p.Length < 10) return null;
        try
        {
            return new Quest
            {
                Tier = int.Parse(p[0]), Day = int.Parse(p[1]), Index = int.Parse(p[2]), Kind = (QuestKind)int.Parse(p[3]),
                Target = Unesc(p[4]), TargetName = Unesc(p[5]), Required = int.Parse(p[6]), Progress = int.Parse(p[7]),
                GoldReward = int.Parse(p[8]), XpReward = long.Parse(p[9], CultureInfo.InvariantCulture), Accepted = true,
            };
        }
        catch { return null; }
    }

    // | ; are the separators used in the store, so keep them out of any value that is free text.
    private static string Esc(string s) => (s ?? "").Replace("|", "/").Replace(";", ",");
    /// <summary>
    /// Esc turns separators into other characters and can't be undone, so the stored value comes
    /// back exactly as written.
    /// </summary>
    private static string Unesc(string s) => s;
}
