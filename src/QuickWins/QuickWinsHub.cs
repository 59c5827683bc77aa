using BepInEx.Configuration;

// One place for the plugin to wire up the quick-win modules. Each
// module owns its files and its harmony patches; this file only lines
// them up in the one order the plugin calls.
namespace ValheimMMO.QuickWins {
    public static class QuickWinsHub {
        /// <summary>
        /// Each module binds its own entries; this fixes the order they are bound in.
        /// </summary>
        public static void Bind(ConfigFile config) {
            Hearthstone.Bind(config);
            LoreRewards.Bind(config);
            RoadSpeed.Bind(config);
            GroundCleanup.Bind(config);
            BagSort.Bind(config);
            SlotLocks.Bind(config);
            HoverInfo.Bind(config);
            ChestSimilar.Bind(config);
            ChatExtras.Bind(config);
            StandItems.Bind(config);
            FurnaceWindow.Bind(config);
            SellJunk.Bind(config);
        }

        /// <summary>
        /// LoreRewards.Tick is what registers the server's request handler. Without it, claims and
        /// hellos go unanswered.
        /// </summary>
        public static void ServerTick() {
            Hearthstone.Tick();
            LoreRewards.Tick();
            GroundCleanup.ServerTick();
            ChatExtras.Tick();
        }

        /// <summary>Client-side ticks.</summary>
        public static void ClientTick() {
            // Hearthstone, LoreRewards and ChatExtras tick on both sides. Each decides internally
            // which role it is in.
            Hearthstone.Tick();
            LoreRewards.Tick();
            RoadSpeed.Tick();
            ChestSimilar.Tick();
            ChatExtras.Tick();
            GroundCleanup.ServerTick();
        }

        /// <summary>Registers the quick-win chat commands.</summary>
        public static void RegisterCommands() { Hearthstone.RegisterCommands(); ChatExtras.RegisterCommands(); }
    }
}
