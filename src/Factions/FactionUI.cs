/*
 * Shows the faction herald window: the scoreboard, a two-click permanent pledge for players
 * without a faction, and each faction's camp per tier with distance and status. Open creates the
 * GameUi window once and wires Build as its content builder and Signature as a string of the
 * values Build displays. Update closes the window when the local player is gone and otherwise
 * ticks it. While the window is open, the TakeInput patch withholds player input.
 */
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using ValheimMMO.Cities;
using ValheimMMO.Config;
using ValheimMMO.UI;
using static ValheimMMO.UI.GameUi;

namespace ValheimMMO.Factions
{
    public class FactionUI : MonoBehaviour
    {
        private static Window _win;
        /// <summary>
        /// Faction whose pledge button is armed, or 0 for none. A first click sets it, a second
        /// click on the same faction consumes it, and Open resets it.
        /// </summary>
        private static int _confirm;

        internal static bool IsOpen { get { return _win != null && _win.IsOpen; } }

        public static void Open()
        {
            _confirm = 0;
            // Reuses the window unless it or its root is gone. A window that failed to create its
            // root is discarded so the next Open tries again.
            if (_win == null || _win.Root == null)
            {
                _win = new Window("MmoFactionWindow", "ARAUTO DAS FACCOES", 640f, 640f, new Vector2(0.5f, 0.5f), Vector2.zero, true);
                if (_win.Root == null)
                {
                    _win = null;
                    return;
                }
                _win.OnBuild = Build;
                _win.Signature = Signature;
            }
            _win.Open();
        }

        private void Update()
        {
            if (_win == null || !_win.IsOpen)
            {
                return;
            }
            // Once there is no local player, the window is closed instead of ticked.
            if (Player.m_localPlayer == null)
            {
                _win.Close();
                return;
            }
            _win.Tick(Time.deltaTime);
        }

        private static string Signature()
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            // Faction, armed confirm and both scores come first, so a change to any of them
            // changes the string.
            sb.Append(Factions.Of(p)).Append('|').Append(_confirm).Append('|').Append(Factions.Score(1)).Append('|').Append(Factions.Score(2));
            for (int tier = 1; tier <= FactionCamps.Tiers; tier++)
            {
                for (int f = 1; f <= 2; f++)
                {
                    bool founded = FactionCamps.Founded(f, tier, out Vector3 fp);
                    // Planned is only called when the camp is not founded, so a founded camp keeps
                    // the position returned by Founded.
                    bool planned = !founded && FactionCamps.Planned(f, tier, out fp);
                    sb.Append('|').Append(founded ? 'F' : planned ? 'P' : '-');
                    if (founded || planned)
                    {
                        // Records distance in 10 m steps: 1234 m appends 123, so small movements
                        // do not change the string.
                        sb.Append(Mathf.RoundToInt(Vector3.Distance(p.transform.position, fp) / 10f));
                    }
                    if (planned)
                    {
                        // Mirrors Build's visibility rule for planned camps above tier 1.
                        sb.Append(':').Append((tier <= 1 || CitySystem.IsDiscovered(p, tier)) ? 1 : 0);
                    }
                    if (founded)
                    {
                        // Appends the razed flag, raid count, defenders within 250 m and minutes
                        // left, matching the founded-camp status Build prints.
                        sb.Append(':').Append((FactionCamps.IsRazed(f, tier) ? 1 : 0)).Append(':').Append(FactionCamps.Raids(f, tier)).Append(':')
                          .Append(FactionCamps.DefendersNear(f, fp, 250f)).Append(':')
                          .Append(FactionCamps.IsRazed(f, tier) ? Mathf.CeilToInt((float)FactionCamps.RazedLeft(f, tier) / 60f) : 0);
                    }
                }
            }
            return sb.ToString();
        }

        private static void Build(Transform c)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }
            string dim = H(Muted);
            int mine = Factions.Of(p);
            Text(c, string.Format("{0} <b>{1}</b>   x   <b>{2}</b> {3}", Factions.Tag(1), Factions.Score(1), Factions.Score(2), Factions.Tag(2)), 20f, TextC, TextAlignmentOptions.Center);
            Text(c, string.Format("<color=#{0}>Pontos: 1 por bot inimigo abatido, 2 por jogador inimigo abatido, {1} por saque do acampamento inimigo (mais por tier).</color>", dim, ModConfig.CampRaidScore.Value),
                12f, TextC, TextAlignmentOptions.Center);
            GameUi.Space(c, 8f);
            if (mine == 0)
            {
                Text(c, "A escolha e <b>permanente</b>. Faccoes inimigas tem PvP forcado entre si; a sua nunca te fere. Bots de cada faccao vivem no mapa a partir dos acampamentos e atacam a outra. Sem faccao, voce vira alvo dos bots das duas faccoes.",
                    13f, TextC, TextAlignmentOptions.Left);
                GameUi.Space(c, 6f);
                RectTransform row = Row(c, 34f, 10f, TextAnchor.MiddleCenter);
                for (int f = 1; f <= 2; f++)
                {
                    // The loop variable is copied because the lambda captures the variable itself,
                    // which would hold 3 after the loop.
                    int fc = f;
                    bool armed = _confirm == f;
                    Btn(row, armed ? "CONFIRMAR: jurar aos " + Factions.Name(f) : "Jurar aos " + Factions.Name(f), () =>
                    {
                        // A first click arms this faction, or moves the arming from the other
                        // faction; a second click on the same faction calls Choose.
                        if (_confirm != fc)
                        {
                            _confirm = fc;
                        }
                        else
                        {
                            // why stays null on success, so only a refusal shows a center message
                            // here; Choose prints its own success message.
                            Factions.Choose(p, fc, out string why);
                            if (why != null)
                            {
                                p.Message(MessageHud.MessageType.Center, why);
                            }
                            _confirm = 0;
                        }
                        // Forces a rebuild so the button labels and the confirm hint reflect the
                        // new _confirm.
                        _win?.Build(true);
                    }, 280f, 30f);
                }
                if (_confirm != 0)
                {
                    Text(c, "<color=#" + dim + ">Clique de novo para confirmar. Nao ha volta.</color>", 12f, TextC, TextAlignmentOptions.Center);
                }
            }
            else
            {
                // 3 - mine swaps 1 and 2 to name the enemy faction.
                Text(c, "Voce serve aos " + Factions.Tag(mine) + ". Inimigos: " + Factions.Tag(3 - mine) + ".", 14f, TextC, TextAlignmentOptions.Left);
            }
            GameUi.Space(c, 10f);
            GameUi.Separator(c);
            GameUi.Space(c, 6f);
            Text(c, "<b>Acampamentos</b>", 16f, TextC, TextAlignmentOptions.Left);
            Text(c, string.Format("<color=#{0}>Um por faccao em cada bioma, marcados no mapa (os de tiers altos aparecem quando voce descobre a cidade do tier). Saquear o bau de guerra inimigo sem defensores a {1:0} m da {2} moedas e {3} pontos no tier 1, mais por tier; o acampamento fica saqueado por {4:0} min. Patrulhas inimigas tambem aparecem pelo mapa perto de quem tem faccao.</color>",
                    dim, ModConfig.CampDefendRadius.Value, ModConfig.CampRaidGold.Value, ModConfig.CampRaidScore.Value, ModConfig.CampRazedMinutes.Value),
                12f, TextC, TextAlignmentOptions.Left);
            GameUi.Space(c, 4f);
            bool any = false;
            for (int tier = 1; tier <= FactionCamps.Tiers; tier++)
            {
                for (int f = 1; f <= 2; f++)
                {
                    bool founded = FactionCamps.Founded(f, tier, out Vector3 fp);
                    // && binds tighter than ||, so a founded camp is always listed. A planned camp
                    // is listed only at tier 1 or once the player has discovered that tier's city.
                    if (founded || FactionCamps.Planned(f, tier, out fp) && (tier <= 1 || CitySystem.IsDiscovered(p, tier)))
                    {
                        any = true;
                        float dist = Vector3.Distance(p.transform.position, fp);
                        // Shows planned, razed with minutes left, or defenders within 250 m plus
                        // the raid count.
                        string status = !founded
                            ? "<color=#" + dim + ">planejado (fundado ao chegar a 80 m)</color>"
                            : FactionCamps.IsRazed(f, tier)
                                ? string.Format("<color=#{0}>saqueado, recupera em {1} min</color>", H(Bad), Mathf.CeilToInt((float)FactionCamps.RazedLeft(f, tier) / 60f))
                                : string.Format("{0} defensor(es) carregado(s) · saqueado {1}x", FactionCamps.DefendersNear(f, fp, 250f), FactionCamps.Raids(f, tier));
                        Text(c, string.Format("T{0} {1} a {2:0} m · {3}", tier, Factions.Tag(f), dist, status), 13f, TextC, TextAlignmentOptions.Left);
                    }
                }
            }
            // Shown when no camp passed the filter, e.g. before any positions are set or while
            // only undiscovered tiers are planned.
            if (!any)
            {
                Text(c, "<color=#" + dim + ">Pontos dos acampamentos ainda nao definidos pelo servidor.</color>", 12f, TextC, TextAlignmentOptions.Left);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class Player_TakeInput_FactionUIPatch
    {
        /// <summary>
        /// Reporting no input keeps the player from acting while the window is open.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (FactionUI.IsOpen)
            {
                __result = false;
            }
        }
    }
}
