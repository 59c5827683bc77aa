// Stand-in for BepInEx's Paths (folders of the game and of BepInEx, all under the game folder).
using System.IO;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>The game folder (HostLoop.GameFolder, set by the host program).</summary>
        public static string GameRootPath => Path.GetFullPath(string.IsNullOrEmpty(HostLoop.GameFolder) ? "." : HostLoop.GameFolder);

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        public static string PatcherPluginPath => Path.Combine(BepInExRootPath, "patchers");

        public static string CachePath => Path.Combine(BepInExRootPath, "cache");

        /// <summary>BepInEx's own assemblies.</summary>
        public static string BepInExAssemblyDirectory => Path.Combine(BepInExRootPath, "core");

        /// <summary>The game's managed assemblies.</summary>
        public static string ManagedPath => Path.Combine(Application.dataPath, "Managed");
    }
}
