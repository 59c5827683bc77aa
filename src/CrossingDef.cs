/*
 * Plain data holder for one ferry crossing, with default values for price, needsZone and
 * searchMax.
 */
namespace ValheimMMO.World
{
    // One configured ferry crossing.
    public class CrossingDef
    {
        public string id;
        public string name;
        public string from;
        public string to;
        public int price = 60;
        public int needsZone = 1;
        public float searchMax = 900f;
    }
}
