/*
 * Plain data record for one cosmetic: its identity and display text, its slot, source and kind,
 * and a set of tuning values used only by some kinds. It holds no behaviour, so the code that
 * reads it decides which fields apply.
 */
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Cosmetics
{
    /// <summary>A cosmetic's definition.</summary>
    public class CosmeticDef
    {
        public string Id;
        public string Name;
        public string Description;
        public string Icon;
        public CosmeticSlot Slot;
        public CosmeticSource Source;
        public CosmeticKind Kind;
        // Kind-specific fields.
        public string Prefab;
        public Vector3 SpineEuler;
        public float Twist;
        /// <summary>
        /// These numeric fields start non-zero, so a definition that never sets them carries these
        /// values rather than zero; the three colours default to white.
        /// </summary>
        public Vector3 Offset = new Vector3(0f, 0.1f, -0.22f);
        public float ArmLength = 0.95f;
        public float Elevation = 18f;
        public float Sweep = 12f;
        public float FlapDegrees = 5f;
        public float FlapPeriod = 3.2f;
        public Color Tint = Color.white;
        public Color ColorA = Color.white;
        public Color ColorB = Color.white;
    }
}
