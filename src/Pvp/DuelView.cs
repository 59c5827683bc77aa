namespace ValheimMMO.Pvp;

/// <summary>Everything a banner needs about one duel.</summary>
public class DuelView
{
    public long Id;
    public string A;
    public string B;
    public string Phase;
    public float X, Y, Z;            // where they stand
    public float FightIn, EndsIn;
    public bool Camp;
}

/// <summary>A challenge waiting for an answer.</summary>
public class DuelAsk
{
    public long Id;
    public string Phase;
    public string Partner;
    public string Reason;
}
