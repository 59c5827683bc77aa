namespace ValheimMMO.Loot;

// The wire values ride in a routed RPC from another machine: an int we don't
// recognise must come out as the safe choice (Pass), never as a roll nobody
// asked for.
public static class RollChoices
{
    /// <summary>
    /// These numbers must match what Choose sends as (int)choice, or every remote answer reads as
    /// Pass.
    /// </summary>
    public static RollChoice FromWire(int value) => value switch
    {
        2 => RollChoice.Greed,
        1 => RollChoice.Need,
        _ => RollChoice.Pass
    };

    // Only Need/Greed take part in a roll. Anything else, None included, counts as Pass.
    public static RollChoice Counted(RollChoice c) =>
        c is RollChoice.Need or RollChoice.Greed ? c : RollChoice.Pass;
}
