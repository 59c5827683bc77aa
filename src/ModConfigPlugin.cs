/*
 * Entry point of the BepInEx plugin. On Awake it stores itself and its logger in static fields,
 * binds the config, attaches the UI components to its own GameObject, applies each Harmony patch
 * class in the assembly separately, registers the test suites and logs the load. PatchesComFalha
 * keeps one message per patch class that failed. OnDestroy removes the patches made under this
 * Harmony instance's id.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ValheimMMO.Config;
using ValheimMMO.Logging;
using ValheimMMO.Merchant;
using ValheimMMO.UI;
using ValheimMMO.Quests;
using ValheimMMO.Social;
using ValheimMMO.Factions;
using ValheimMMO.Testing;

namespace ValheimMMO
{
    [BepInPlugin(PluginId, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginId = "com.modder.valheimmmo";
        public const string PluginName = "Mayheim";
        public const string PluginVersion = "2.0.21";

        /// <summary>
        /// Static so other code can log through the plugin without holding a reference to it.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;
        private Harmony _harmony;

        // Classes cujo patch falhou no Awake (tipo + mensagem).
        internal static readonly System.Collections.Generic.List<string> PatchesComFalha =
            new System.Collections.Generic.List<string>();

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            ModConfig.Bind(Config);
            gameObject.AddComponent<MmoUI>();
            gameObject.AddComponent<MerchantSellUI>();
            gameObject.AddComponent<QuestNpcUI>();
            gameObject.AddComponent<QuestTracker>();
            gameObject.AddComponent<GroupHud>();
            gameObject.AddComponent<FactionUI>();
            // The Harmony id is PluginId, so UnpatchSelf in OnDestroy undoes only patches applied
            // under this id.
            _harmony = new Harmony(PluginId);
            PatchIsolated();
            VilaTests.Registrar();
            DescobreTests.Registrar();
            ModTests.Registrar();
            EventoTests.Registrar();
            BotTests.Registrar();
            MercadorTests.Registrar();
            MedidaTests.Registrar();
            InteriorTests.Registrar();
            CofreTests.Registrar();
            ComidaTests.Registrar();
            TeleporteTests.Registrar();
            DropsDumpTests.Registrar();
            LootTests.Registrar();
            LocationDumpTests.Registrar();
            RestauroTests.Registrar();
            TrapacaTests.Registrar();
            Log.LogInfo($"{PluginName} v{PluginVersion} carregado.");
        }

        // Aplica cada classe de patch separadamente: uma falha nao impede as outras.
        private void PatchIsolated()
        {
            int aplicados = 0;
            // Cleared first so a repeated call does not keep failures from an earlier run.
            PatchesComFalha.Clear();
            foreach (System.Type tipo in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // Only types carrying HarmonyPatch (inherited attributes included) are processed;
                // other types are skipped and not counted.
                if (tipo.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0)
                {
                    continue;
                }
                try
                {
                    // An exception here is recorded and logged and the loop goes on, so aplicados
                    // counts only successful classes.
                    _harmony.CreateClassProcessor(tipo).Patch();
                    aplicados++;
                }
                catch (System.Exception ex)
                {
                    PatchesComFalha.Add(tipo.FullName + ": " + ex.Message);
                    Log.LogError("Falha ao aplicar patch " + tipo.FullName + ": " + ex.Message);
                }
            }
            int falhas = PatchesComFalha.Count;
            // Example: 12 successes and 1 failure logs "Patches aplicados: 12 classes, 1 com falha
            // (ver acima)".
            Log.LogInfo($"Patches aplicados: {aplicados} classes" + (falhas > 0 ? $", {falhas} com falha (ver acima)" : "."));
        }

        private void OnDestroy()
        {
            // The null check covers destruction before Awake assigned _harmony.
            _harmony?.UnpatchSelf();
        }
    }
}
