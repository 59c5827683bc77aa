using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.World.Roads
{
    public sealed class RoadTown
    {
        public string Id, Name;
        public Vector3 Position;
        public bool Capital;

        /// <summary>A flat direction for a compass bearing in degrees, 0 being north.</summary>
        public static Vector3 Compass(float degrees)
        {
            var r = degrees * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
        }
    }

    /// <summary>
    /// Where a settlement's wall goes and where its gates are.
    /// </summary>
    public sealed class RoadTownLayout
    {
        public float Wall;
        public List<float> Gates = new List<float>();
    }

    /// <summary>A landmark at a location's centre and the room it needs.</summary>
    public sealed class RoadLandmark
    {
        public Vector3 Position;
        public float Radius;
    }
}
