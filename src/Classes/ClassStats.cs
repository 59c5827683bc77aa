using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Classes
{
    public enum ArmorWeight { None, Plate, Leather, Cloth, Mail }

    /// <summary>Armor kinds as flags, so several can be allowed at once.</summary>
    [System.Flags] public enum ArmorKinds { None = 0, Plate = 1, Leather = 2, Cloth = 4, Mail = 8, All = 15 }
}
