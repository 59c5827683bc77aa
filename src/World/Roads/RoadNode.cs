using Newtonsoft.Json;
using UnityEngine;

namespace ValheimMMO.World.Roads
{
    /// <summary>A junction or camp a road connects. Stored with road data; resolved to a Vector3.</summary>
    public sealed class RoadNode
    {
        public string Id;
        public string Kind;   // "camp" | "poi" | "junction"
        public string Name;
        public float X, Z;
        /// <summary>
        /// Pos has height 0 and is not serialized.
        /// </summary>
        [JsonIgnore] public Vector3 Pos => new Vector3(X, 0f, Z);
    }
}
