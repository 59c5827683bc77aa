/*
 * Shows one city's quest list in a single window that is created on the first Open and reused
 * afterwards. Open stores the tier that both Build and the signature callback read, so every
 * rebuild lists that city's quests. Update ticks the window each frame while it is open, and
 * closes it when the local player is gone. A postfix on TakeInput returns false while the window
 * is open.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Cities;
using ValheimMMO.Config;
using ValheimMMO.Hunts;
using ValheimMMO.UI;

namespace ValheimMMO.Quests;

/// <summary>The city quest window: today's quests by biome tier. Same wooden panel as the merchant, with the
/// same character count and biome benefit line, so the two read as one familiar screen.</summary>
public class QuestNpcUI : MonoBehaviour
{
    private static GameUi.Window _win;
    private static int _tier;
    internal static bool IsOpen => _win != null && _win.IsOpen;

    public static void Open(int tier)
    {
        _tier = tier;
        // Recreates the window when none exists or its root has been destroyed; if the new window
        // still has no root, _win goes back to null and Open does nothing.
        if (_win == null || _win.Root == null)
        {
            _win = new GameUi.Window("MmoQuestWindow", "MISSOES", 620, 640, new Vector2(0.5f, 0.5f), Vector2.zero);
            if (_win.Root == null) { _win = null; return; }
            _win.OnBuild = Build;
            // The signature folds in tier, day, each quest's accepted, claimed and progress state,
            // and hunt status, so any of those changing alters it; it is empty without a local
            // player.
            _win.Signature = () => Player.m_localPlayer != null ? QuestListUI.Signature(Player.m_localPlayer, _tier) : "";
        }

        CityDef city = CitySystem.ByTier(tier);
        _win.Title.text = city != null ? "MISSOES: " + city.Name.ToUpperInvariant() : "MISSOES";
        _win.Open();
    }

    internal static void Close() => _win?.Close();

    private static void Build(Transform c)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        QuestListUI.Build(c, player, _tier, $"Dia {QuestSystem.CurrentDay()} · aceite, cumpra e volte aqui para concluir. Missao aceita fica com voce ate concluir, mesmo que o dia vire. Recompensa sempre em ouro e XP.", () => _win?.Build(true));
    }

    void Update()
    {
        if (_win == null || !_win.IsOpen) return;
        if (Player.m_localPlayer == null)
        {
            _win.Close();
            return;
        }

        _win.Tick(Time.deltaTime);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Player), "TakeInput")]
internal static class Player_TakeInput_QuestNpcPatch
{
    private static void Postfix(ref bool __result)
    {
        if (QuestNpcUI.IsOpen) __result = false;
    }
}
