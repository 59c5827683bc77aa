// Stand-in for the game's SimulationDistance (how many zones around a point are simulated, and how many more are loaded as distant).
public struct SimulationDistance
{
    public static readonly SimulationDistance OriginalDistance = new SimulationDistance(2, 0, false);

    public int NearSimulationDistance;
    public int FarSimulationDistance;
    public bool IsClassic;

    public SimulationDistance(int nearSimulationDistance, int farSimulationDistance = 0, bool isClassic = false)
    {
        NearSimulationDistance = nearSimulationDistance;
        FarSimulationDistance = farSimulationDistance;
        IsClassic = isClassic;
    }

    public int TotalSimulationDistance => NearSimulationDistance + FarSimulationDistance;

    // The distance this session simulates (the network session's synced one).
    public static SimulationDistance GetSimulationDistance() => ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance() : OriginalDistance;

    public override string ToString() => NearSimulationDistance + "+" + FarSimulationDistance;
}
