// Stand-in for Jotunn's Main (the library's own BepInEx plug-in, which other plug-ins depend on by its GUID).
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        /// <summary>The stand-in's own version (it is not the published library).</summary>
        public const string Version = "0.0.0";

        /// <summary>Each frame: the admin-only settings' sync (Managers.SynchronizationManager).</summary>
        public void Update() => Managers.SynchronizationManager.Instance.Update();
    }
}
