using HarmonyLib;

namespace ValheimMMO.Server
{
    [HarmonyPatch]
    internal static class CharacterStoreFlush
    {
        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        [HarmonyPostfix]
        private static void ZNet_SaveWorld(bool sync)
        {
            // Only a server with an active character store flushes. Clients and other servers
            // leave saves alone.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !CharacterServer.Active) return;
            // A synchronous world save waits for the flush. Otherwise the background saver is only
            // hurried.
            if (sync) CharacterServer.FlushSaves("a world save", false);
            else CharacterServer.HurrySaves();
        }

        // The server is stopping now. Flush directly rather than handing work
        // to the background thread, which might be killed before it finishes.
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        [HarmonyPrefix]
        private static void ZNet_Shutdown()
        {
            if (CharacterServer.Active) CharacterServer.FlushSaves("the server stops", false);
        }
    }
}
