// Stand-in for Jotunn's Logger (the library's static log helper). The plug-in names it in a using
// alias but calls none of its members; the stand-in's managers log through its source.
using BepInEx.Logging;

namespace Jotunn
{
    public static class Logger
    {
        private static ManualLogSource _source;
        internal static ManualLogSource Source => _source ??= BepInEx.Logging.Logger.CreateLogSource("Jotunn");
    }
}
