// Stand-in for the game's SimulationDistance (how many zones around a point are simulated, and how many more are loaded as distant).
public struct SimulationDistance
{
    public static readonly SimulationDistance OriginalDistance = new SimulationDistance(2, 0, false);

    public int NearSimulationDistance;
    public int DistantSimulationDistance;
    public bool IsClassic;

    public SimulationDistance(int nearSimulationDistance, int distantSimulationDistance = 0, bool isClassic = false)
    {
        NearSimulationDistance = nearSimulationDistance;
        DistantSimulationDistance = distantSimulationDistance;
        IsClassic = isClassic;
    }

    public int TotalSimulationDistance => NearSimulationDistance + DistantSimulationDistance;

    public override string ToString() => NearSimulationDistance + "+" + DistantSimulationDistance;
}
