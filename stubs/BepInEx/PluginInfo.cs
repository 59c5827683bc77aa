// Stand-in for BepInEx's PluginInfo (what the loader knows of a loaded plug-in).
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }

        /// <summary>Full path of the plug-in's dll.</summary>
        public string Location { get; set; }

        public BaseUnityPlugin Instance { get; set; }

        public override string ToString() => Metadata == null ? base.ToString() : $"{Metadata.Name} {Metadata.Version}";
    }
}
