/*
 * Hands one config file to several quest and world subsystems in turn, so each can read and
 * register its own settings.
 */
namespace ValheimMMO.Quests
{
    public static class QuestComfort
    {
        public static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            SharedQuestDrops.Bind(config);
            QuestPrerequisites.Bind(config);
            ValheimMMO.World.SpawnDemand.Bind(config);
            Weeklies.Bind(config);
            Freight.Bind(config);
            RepeatableNpcs.Bind(config);
            CapitalProjectServer.Bind(config);
        }
    }
}
