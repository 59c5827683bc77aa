using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.QuickWins
{
    // Clean small quality-of-life choices that belong to each player, not the world. They are
    // client settings, never synchronised: everyone keeps their own, and a player's choice wins.
    [HarmonyPatch]
    public static class ClientQol
    {
        public static ConfigEntry<bool> MuteInBackground;
        public static ConfigEntry<bool> SkipTutorials;
        public static ConfigEntry<bool> NoArrivalShout;
        public static ConfigEntry<bool> NoCreatureDust;

        private static bool _muted;
        private static bool _tutorialsForced;
        private static float _volumeBefore = 1f;
        private static bool _tutorialsBefore = true;

        // What the game does with its quality settings, re-applied now and then, because a level
        // change or a pass through the settings screen puts them where it wants and otherwise the
        // tweak sat unused. Throttled: the settings call itself is the heavy part.
        private static float _gfxAt;

        public static void Bind(ConfigFile config)
        {
            MuteInBackground = config.Bind("Interface", "MuteInBackground", false,
                "No sound while the game window is not in front");
            SkipTutorials = config.Bind("Interface", "SkipTutorials", true,
                "Hugin's raven does not come with tutorial tips");
            NoArrivalShout = config.Bind("Interface", "NoArrivalShout", true,
                "Do not shout \"I have arrived!\" when you join the world");
            NoCreatureDust = config.Bind("Interface", "NoCreatureDust", true,
                "No dust puff when a dead creature's body disappears");
            FirstPerson.Bind(config);
            InventoryExt.InventoryMouse.Bind(config);
            InventoryExt.ChestPeek.Bind(config);
            Loot.DeathSpotDrops.Bind(config);
            Loot.PersonalLootPatches.Bind(config);
            Loot.SummonDrops.Bind(config);
            ClientPerf.Bind(config);
        }

        public static void Tick()
        {
            FirstPerson.Tick();
            InventoryExt.InventoryMouse.Tick();
            Mute();
            // Runs at most once a second of real time, so pause or slowed game time does not
            // stretch it; _gfxAt starts at zero, so the first tick runs it.
            if (Time.unscaledTime >= _gfxAt)
            {
                _gfxAt = Time.unscaledTime + 1f;
                GraphicsPlus.Tick();
            }
        }

        /// <summary>
        /// Acts only when the wanted state changes. The volume is saved once when muting starts and
        /// put back once when it ends, so with the option off the listener is never touched.
        /// </summary>
        private static void Mute()
        {
            // The null check covers ticks before Bind has run; the option then counts as off.
            bool want = MuteInBackground != null && MuteInBackground.Value && !Application.isFocused;
            if (want == _muted)
            {
                return;
            }
            _muted = want;
            if (want)
            {
                _volumeBefore = AudioListener.volume;
                AudioListener.volume = 0f;
            }
            else
            {
                AudioListener.volume = _volumeBefore;
            }
        }

        /// <summary>
        /// The game's own tutorial flag is saved the first time the option forces it off. Switching
        /// the option off later puts that flag back instead of leaving tutorials off.
        /// </summary>
        [HarmonyPatch(typeof(Raven), nameof(Raven.Spawn))]
        [HarmonyPrefix]
        private static void Raven_Spawn()
        {
            if (SkipTutorials != null && SkipTutorials.Value)
            {
                if (!_tutorialsForced)
                {
                    _tutorialsBefore = Raven.m_tutorialsEnabled;
                    _tutorialsForced = true;
                }
                Raven.m_tutorialsEnabled = false;
            }
            else if (_tutorialsForced)
            {
                Raven.m_tutorialsEnabled = _tutorialsBefore;
                _tutorialsForced = false;
            }
        }

        // A dead creature's body vanishing leaves a puff of dust: its remove effect is emptied.
        [HarmonyPatch(typeof(Ragdoll), "Awake")]
        [HarmonyPostfix]
        private static void Ragdoll_Awake(Ragdoll __instance)
        {
            // A body with no remove effect has nothing to empty, so it is left as the game made
            // it.
            if (NoCreatureDust == null || !NoCreatureDust.Value || __instance.m_removeEffect == null)
            {
                return;
            }
            __instance.m_removeEffect = new EffectList { m_effectPrefabs = new EffectList.EffectData[0] };
        }

        public static object State()
        {
            return new
            {
                muteInBackground = MuteInBackground?.Value,
                mutedNow = _muted,
                skipTutorials = SkipTutorials?.Value,
                tutorials = Raven.m_tutorialsEnabled,
                noArrivalShout = NoArrivalShout?.Value,
                noCreatureDust = NoCreatureDust?.Value,
                focused = Application.isFocused,
            };
        }
    }
}
