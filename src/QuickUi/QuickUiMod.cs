using BepInEx.Configuration;
using HarmonyLib;
using ValheimMMO.Bank;
using ValheimMMO.Core;
using ValheimMMO.Npcs;
using ValheimMMO.UI;
using UnityEngine;

namespace ValheimMMO.QuickUi
{
    /// <summary>Entry points: config binding, the server tick and the client tick.</summary>
    public static class QuickUiMod
    {
        public static void Bind(ConfigFile config)
        {
            TrainingServer.Bind(config);
            BuybackServer.Bind(config);
            StationTimers.Bind(config);
            OtherFx.Bind(config);
        }

        public static void ServerTick()
        {
            TrainingServer.Tick();
            BuybackServer.Tick();
            ValheimMMO.Currency.ValuableMarket.ServerTick();
            VendorRotationServer.Tick();
        }

        public static void Tick()
        {
            // The server parts run from the client tick too; TrainingServer acts only when this
            // process is the server.
            ServerTick();
            TrainingClient.Tick();
            BuybackClient.Tick();
            ValheimMMO.Currency.ValuableMarketClient.Tick();
            VendorRotationClient.Tick();
        }

        /// <summary>The wind as a compass point and a strength, e.g. "Wind W 40%".
        /// The direction is where the wind comes FROM, the way the weather forecast
        /// says it.</summary>
        public static string WindText()
        {
            if (EnvMan.instance == null) return "";
            Vector3 dir = EnvMan.instance.GetWindDir();
            float strength = EnvMan.instance.GetWindIntensity();
            // The direction is negated so the reading names where the wind comes from. An
            // intensity of 0.4 reads "40%".
            return $"Wind {Compass(-dir)} {Mathf.RoundToInt(strength * 100f)}%";
        }

        public static string Compass(Vector3 dir)
        {
            string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Atan2(x, z) turns clockwise from +z toward +x. Repeat maps the angle into 0–360:
            // (-1,0,0) gives -90, then 270, and 270/45 = 6 is "W".
            float degrees = Mathf.Repeat(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, 360f);
            // 337.5 and above rounds to 8, which % 8 folds back to "N".
            return names[Mathf.RoundToInt(degrees / 45f) % 8];
        }
    }
}
