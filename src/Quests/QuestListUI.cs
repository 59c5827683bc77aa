using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ValheimMMO.Config;
using ValheimMMO.Hunts;
using ValheimMMO.UI;

namespace ValheimMMO.Quests;

/// <summary>
/// The quest list (today + still-active copies from past days). Shared by the NPC's wooden panel and the
/// Ordens de Caca screen's Missoes tab, which is why Build/Signature are static: one implementation, one look.
/// </summary>
internal static class QuestListUI
{
    /// <summary>
    /// What the shown data is a function of, so a caller can refresh only when it changed. Today's list depends
    /// only on the day, but ACTIVE copies carry their own progress, so that has to be part of the signature too.
    /// </summary>
    public static string Signature(Player player, int tier)
    {
        // The tier and day go first, so a new day or another city changes the signature even when
        // the quest ids happen to match.
        StringBuilder sb = new StringBuilder();
        sb.Append(tier).Append('|').Append(QuestSystem.CurrentDay());
        foreach (Quest q in QuestSystem.TodayFor(player, tier))
        {
            // Accepted, claimed and progress all change what the row shows and which button it
            // gets, so every one of them is part of the key.
            sb.Append('|').Append(q.Id).Append(':').Append(q.Accepted ? 1 : 0).Append(q.Claimed ? 1 : 0).Append(q.Progress);
        }
        // Carried-over copies can't be accepted again, so only their progress and claimed flag can
        // change how they look.
        foreach (Quest q in QuestSystem.OldActiveFor(player, tier))
        {
            sb.Append('|').Append(q.Id).Append(':').Append(q.Progress).Append(q.Claimed ? 1 : 0);
        }
        if (ModConfig.HuntEnabled.Value)
        {
            // The hunt line depends on whether the beast is up, whether it is down and who took it
            // down, so all three are included.
            sb.Append('|').Append(HuntSystem.IsUp(tier)).Append(HuntSystem.IsDone(tier, out string doneBy)).Append(doneBy);
        }

        return sb.ToString();
    }

    /// <param name="header">small description at the top; each caller words it for where it is shown</param>
    /// <param name="refresh">called after a button changes something, so the same window rebuilds in place</param>
    public static void Build(Transform c, Player player, int tier, string header, System.Action refresh)
    {
        string mutedHex = GameUi.H(GameUi.Muted), goldHex = GameUi.H(GameUi.Gold), bonusHex = GameUi.H(GameUi.Bonus);

        // The header is caller text wrapped in the muted colour; it is shown even when the list
        // below turns out empty.
        GameUi.Text(c, $"<color=#{mutedHex}>{header}</color>", 12, GameUi.TextC);
        GameUi.Space(c, 6);

        // THE hunt belongs to the day, not to a copy the player accepted, so it is shown here too, marked as his
        // own when reported. Read-only: the real report happens when the beast dies.
        if (ModConfig.HuntEnabled.Value)
        {
            HuntSystem.Target hunt = HuntSystem.For(tier);
            if (hunt != null)
            {
                // Done is checked before up, so a beast that has been killed reads as taken down
                // and never as still loose.
                string status = HuntSystem.IsDone(tier, out string by)
                    ? $"<color=#{mutedHex}>abatida por {by}</color>"
                    : HuntSystem.IsUp(tier)
                        ? $"<color=#{goldHex}>a solta (pin no mapa)</color>"
                        : $"<color=#{mutedHex}>ainda nao avistada: entre no bioma</color>";
                GameUi.Text(c, $"<b>Cacada da semana:</b> <color=#{GameUi.H(GameUi.Purple)}>{hunt.Name}</color>   <size=12>{status}</size>", 15, GameUi.TextC);
                // Stated here too, because the patent is what makes the Ordens de Caca worth having, and it
                // was only visible after a kill.
                GameUi.Text(c, $"<color=#{mutedHex}>3 estrelas, vida x{4 * ModConfig.HuntHpMultiplier.Value:0.#}. Recompensa:</color> <color=#{bonusHex}>{hunt.Gold}</color> moedas para cada participante, XP x{ModConfig.HuntXpMultiplier.Value:0.#}.", 12, GameUi.TextC);
                GameUi.Space(c, 6);
                GameUi.Separator(c);
                GameUi.Space(c, 6);
            }
        }

        // Today's copies come first and older carried-over ones follow. OldActiveFor leaves out
        // anything from today, so no quest is listed twice.
        List<Quest> shown = new List<Quest>(QuestSystem.TodayFor(player, tier));
        shown.AddRange(QuestSystem.OldActiveFor(player, tier));
        if (shown.Count == 0)
        {
            GameUi.Text(c, $"<color=#{mutedHex}>Sem missoes hoje.</color>", 13, GameUi.TextC);
        }

        foreach (Quest q in shown)
        {
            // Every button runs its action and then the refresh callback, so the window rebuilds
            // with the new state. The bool the action returns is never read.
            System.Action<System.Func<bool>> act = action =>
            {
                action();
                refresh?.Invoke();
            };
            // Accept leaves the message null when it refuses silently, for example on a quest
            // already claimed, so null messages are skipped.
            void Say(string msg)
            {
                if (msg != null)
                {
                    player.Message(MessageHud.MessageType.Center, msg);
                }
            }
            string tag = q.FromToday ? "" : $" <size=11><color=#{mutedHex}>(dia {q.Day})</color></size>";
            // Claimed wins over accepted, and accepted wins over complete. A quest that is not
            // accepted always reads "disponivel", whatever its progress.
            string line = q.Claimed ? $"<color=#{mutedHex}>feita hoje</color>" : (!q.Accepted ? $"<color=#{mutedHex}>disponivel</color>" : (q.Complete ? $"<color=#{goldHex}>completa: fale comigo</color>" : $"<color=#{goldHex}>{q.Progress}/{q.Required}</color>"));
            GameUi.Text(c, $"<b>{q.Title}</b>{tag}   <size=12>{line}</size>", 15, GameUi.TextC);

            RectTransform row = GameUi.Row(c, 30, 8, TextAnchor.MiddleLeft);
            GameUi.Text(row, $"<color=#{mutedHex}>Recompensa:</color> <color=#{bonusHex}>{q.GoldReward}</color> moedas, <color=#{bonusHex}>{q.XpReward}</color> XP", 12, GameUi.TextC);
            if (q.Claimed)
            {
                GameUi.Btn(row, "Feita hoje", null, 120, 26).interactable = false;
            }
            else if (!q.Accepted)
            {
                // The message is only shown on refusal; a successful accept just shows up in the
                // rebuilt row.
                GameUi.Btn(row, "Aceitar", () => act(() => { if (!QuestSystem.Accept(player, q, out string msg)) Say(msg); return true; }), 120, 26);
            }
            else if (q.Complete)
            {
                GameUi.Btn(row, "Concluir", () => act(() => { QuestSystem.Claim(player, q, out string msg); Say(msg); return true; }), 120, 26);
            }
            else
            {
                // Deliver quests keep their Entregar button until complete. Delivering the last
                // items claims straight away, so they never stop on Concluir.
                if (q.Kind == QuestKind.Deliver)
                {
                    GameUi.Btn(row, "Entregar", () => act(() => { QuestSystem.Deliver(player, q, out string msg); Say(msg); return true; }), 120, 26);
                }

                // Abandon is offered only on accepted quests that are not complete yet; a finished
                // quest can only be claimed.
                GameUi.Btn(row, "Abandonar", () => act(() => { QuestSystem.Abandon(player, q, out string msg); Say(msg); return true; }), 110, 26);
            }

            GameUi.Space(c, 6);
        }
    }
}
