// Stand-in for Jotunn's CustomPrefab (a plug-in's network prefab, added to ZNetScene).
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }

        /// <summary>Whether references to vanilla objects need fixing (kept; nothing to fix here).</summary>
        public bool FixReference { get; set; }

        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public bool IsValid() => Prefab != null;

        public override string ToString() => Prefab != null ? Prefab.name : base.ToString();
    }
}
