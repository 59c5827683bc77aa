using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimMMO.Core
{
    /// <summary>
    /// One place for "is this a batchmode process?" (the dedicated realm server) and the list
    /// of types a server must leave alone because they only work with graphics.
    /// </summary>
    public static class Headless
    {
        /// <summary>
        /// Caches the device check; 0 means it has not run yet.
        /// </summary>
        private static int _state; // 0 = unknown, 1 = yes, 2 = no

        public static bool Is
        {
            get
            {
                // A batchmode process reports a Null graphics device. The answer is worked out
                // once and kept for the life of the process.
                if (_state == 0) _state = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ? 1 : 2;
                return _state == 1;
            }
        }

        // namespaces whose every type only works with graphics
        private static readonly string[] SkipNamespaces = { "ValheimMMO.UI", "ValheimMMO.WowHud" };

        // single classes that belong with them
        private static readonly string[] SkipClasses =
        {
            "ValheimMMO.Cosmetics.TransmogVisuals",
            "ValheimMMO.Cosmetics.WeaponGlow",
            "ValheimMMO.Social.ItemLinks",
            "ValheimMMO.QuickUi.OtherFx",
            "ValheimMMO.QuickUi.StationTimers",
            "ValheimMMO.QuickWins.ClientPerf",
            "ValheimMMO.QuickWins.GraphicsPlus",
            "ValheimMMO.InventoryExt.SharedChestClient",
        };

        /// <summary>True when an InitializeAll scan should leave this type alone on a server.</summary>
        public static bool SkippedOnServer(Type t)
        {
            string name = t.FullName ?? "";
            foreach (string ns in SkipNamespaces)
                if (name.StartsWith(ns + ".", StringComparison.Ordinal)) return true;
            foreach (string cls in SkipClasses)
                if (name == cls || name.StartsWith(cls + "+", StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
