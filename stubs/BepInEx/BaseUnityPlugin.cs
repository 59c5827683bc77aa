// Stand-in for BepInEx's BaseUnityPlugin (the base class of a plug-in: its config file, logger and info).
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The plug-in's settings: BepInEx/config/&lt;GUID&gt;.cfg under the game folder.</summary>
        public ConfigFile Config { get; }

        /// <summary>The plug-in's log source, named after the plug-in.</summary>
        public ManualLogSource Logger { get; }

        /// <summary>What the loader knows of the plug-in (metadata, dll location, instance).</summary>
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
            {
                metadata = new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
            }
            // The loader registers the plug-in's info before it creates the component; a plug-in
            // created some other way gets one here.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) || info == null)
            {
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
