using BepInEx.Configuration;

namespace ValheimMMO.Sailing
{
    /// <summary>
    /// A course's settings: where it lies, how its buoys are laid out and how long a race may take.
    /// </summary>
    public class CourseDef
    {
        public string id, name, zone;
        public string camp = "starter";
        public int buoys = 5;
        public float leg = 220f, turn = 30f, minDepth = 4f, minSearch = 80f, maxSearch = 4500f;
        public float timeLimit = 480f;
    }

    /// <summary>A course in (x,z): the start line, then the gates in order.</summary>
    public class Course
    {
        public CourseDef Def;
        public System.Collections.Generic.List<UnityEngine.Vector3> Points = new System.Collections.Generic.List<UnityEngine.Vector3>();
        public string Problem;

        /// <summary>
        /// Ready needs no problem and at least 3 points: the start plus two gates.
        /// </summary>
        public bool Ready { get { return Problem == null && Points.Count >= 3; } }
        /// <summary>
        /// Every point after the start is a buoy, and the count never goes below 0.
        /// </summary>
        public int Buoys { get { return System.Math.Max(0, Points.Count - 1); } }

        public UnityEngine.Vector3 Dir
        {
            get
            {
                // Horizontal heading from the start to the first gate. With fewer than 2 points it
                // is forward; if the two coincide, normalizing gives zero.
                if (Points.Count < 2) return UnityEngine.Vector3.forward;
                return new UnityEngine.Vector3(Points[1].x - Points[0].x, 0f, Points[1].z - Points[0].z).normalized;
            }
        }

        public float Length
        {
            get
            {
                // Sum of horizontal leg lengths. Example: (0,0), (300,0), (300,400) gives 300 +
                // 400 = 700.
                float total = 0f;
                for (int i = 1; i < Points.Count; i++) total += Utils.DistanceXZ(Points[i - 1], Points[i]);
                return total;
            }
        }
    }
}
