/*
 * Each frame, Tick first runs ReadyCheck to open, refresh or close the invite window from
 * BgClient.Status. It then decides whether the top banner shows, which needs a local player, a
 * visible HUD, the canvas, and an entered match, a queue place or an invite. The banner is built
 * on first show and only toggled after that. Its text is rebuilt at most every 0.25 s from
 * MatchText or QueueText, and its height and vertical offset follow the line count and
 * Compass.Reserved. Server-sent timers are advanced by the local time elapsed since they arrived.
 */
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Map;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Battleground HUD: a banner at the top of the screen for the
    /// standing-by state, the score and the objective while a battle is
    /// on, and the invite window when there is a place in one.
    /// </summary>
    public static class BattlegroundHud
    {
        /// <summary>
        /// Null until the banner is first needed. Build creates it once, and later frames only
        /// switch it on or off.
        /// </summary>
        static RectTransform _root;
        static Text _text;
        /// <summary>
        /// Time.time at which the banner text may next be rebuilt. Hiding does not reset it, so a
        /// banner that returns within 0.25 s shows its old text until then.
        /// </summary>
        static float _next;
        static UiWindow _ready;
        static Text _readyText;
        /// <summary>
        /// Match id of the invite the window was last opened for, or null when there is no invite.
        /// A different id retitles the window and reopens it.
        /// </summary>
        static string _readyFor;

        /// <summary>True while the invite window is up, so the party invite
        /// keeps out of its way.</summary>
        public static bool ReadyOpen { get { return _ready != null && _ready.IsOpen; } }

        /// <summary>
        /// Each frame: shows or hides the banner and keeps its text
        /// current. Cheap enough to run every frame; the words change
        /// only four times a second.
        /// </summary>
        public static void Tick()
        {
            Player me = Player.m_localPlayer;
            // Runs before the banner test, so the invite window is handled even when the HUD is
            // hidden by the user.
            ReadyCheck(me);
            bool on = me != null
                && Hud.instance != null && !Hud.IsUserHidden()
                && UiKit.Canvas != null
                && (BgClient.Entered != null || BgClient.Status.queued
                    || BgClient.Status.invite != null);
            if (!on)
            {
                if (_root != null && _root.gameObject.activeSelf)
                    _root.gameObject.SetActive(false);
                return;
            }
            if (_root == null) Build();
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
            // The show/hide step above runs every frame; text, size and position are only
            // refreshed four times a second.
            if (Time.time < _next) return;
            _next = Time.time + 0.25f;

            string next = BgClient.Entered != null ? MatchText() : QueueText();
            if (_text.text != next) _text.text = next;

            // Grow downward when the match has more to say than one line.
            int lines = next.Split('\n').Length;
            // One line per text row plus padding. A three-line match text gives 16 + 3 * 24 = 88.
            float height = 16f + lines * 24f;
            // The half-unit tolerance keeps the rect from being reassigned, and the layout redone,
            // on every refresh.
            if (Mathf.Abs(_root.sizeDelta.y - height) > .5f)
                _root.sizeDelta = new Vector2(_root.sizeDelta.x, height);
            // Under the compass when the two stand on the same side.
            float y = -(14f + Compass.Reserved);
            if (Mathf.Abs(_root.anchoredPosition.y - y) > .5f)
                _root.anchoredPosition = new Vector2(0f, y);
        }

        static void Build()
        {
            _root = UiKit.Rect("ValheimMMO_BattlegroundHud", UiKit.Canvas,
                new Vector2(0.5f, 1f), new Vector2(0f, -14f), new Vector2(520f, 60f),
                new Vector2(0.5f, 1f));
            // The banner is display only, so it lets clicks pass through to the world and HUD
            // underneath.
            _root.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
            UiKit.Plate(_root, 0.82f, true);
            _text = UiKit.Fill(_root, "", TextStyle.Hud, Theme.Text, TextAnchor.MiddleCenter,
                12f, 6f, 12f, 6f);
            _text.horizontalOverflow = HorizontalWrapMode.Wrap;
            _text.supportRichText = true;
        }

        static string QueueText()
        {
            BgStatus s = BgClient.Status;
            if (s.invite != null)
                return string.Format("{0} is ready: {1:0} s to enter",
                    Theme.Tint(s.invite.mapName, Theme.HexGold), BgClient.InviteLeft);
            // s.since is the queue time the server reported, and StatusAt is when that report
            // arrived. A report of 40 s read 5 s later gives 45, shown as 0:45.
            float waited = s.since + (Time.time - BgClient.StatusAt);
            return "In the queue: " + Theme.Tint(s.mapName, Theme.HexGold) + "   "
                + Clock(waited) + "   " + Theme.Tint("[" + BgClient.Key + "]", Theme.HexDim);
        }

        static string MatchText()
        {
            BgMatchView m = BgClient.Match;
            BgMapDef def = BgClient.MapDef;
            if (m == null || def == null) return Theme.Tint("Entering the battleground...", Theme.HexDim);
            // Seconds since this match snapshot arrived. It is subtracted from each server timer
            // so the clocks keep running between updates.
            float lag = Time.time - m.received;
            StringBuilder sb = new StringBuilder();

            string head;
            switch (m.phase)
            {
                case "forming": head = Theme.Tint("waiting for everyone to enter", Theme.HexDim); break;
                case "prep": head = Theme.Tint("the battle begins in " + Clock(m.phaseLeft - lag), Theme.HexGold); break;
                case "active": head = Clock(m.timeLeft - lag); break;
                // Any phase other than forming, prep or active is read as finished. A negative
                // winner means a draw.
                default:
                    head = m.winner < 0 ? Theme.Tint("a draw", Theme.HexGold)
                        : BgDefs.Tinted(m.winner, "the " + BgDefs.TeamName(m.winner) + " win");
                    break;
            }
            sb.Append("<b>" + Theme.Caps(def.name) + "</b>   " + head);

            // Capture-the-flag maps show one shared goal after the score line. Other maps show
            // each team's score against the goal.
            if (def.Ctf)
                sb.Append(string.Format("\n{0} {1}  -  {2} {3}   {4}",
                    BgDefs.Tinted(0, BgDefs.TeamName(0)), m.score[0],
                    m.score[1], BgDefs.Tinted(1, BgDefs.TeamName(1)),
                    Theme.Tint("first to " + Goal(def), Theme.HexDim)));
            else
                sb.Append(string.Format("\n{0} {1} / {2}     {3} {4} / {5}",
                    BgDefs.Tinted(0, BgDefs.TeamName(0)), m.score[0], Goal(def),
                    BgDefs.Tinted(1, BgDefs.TeamName(1)), m.score[1], Goal(def)));

            if (def.Ctf)
                foreach (BgFlagView f in m.flags)
                {
                    string owner = BgDefs.Tinted(f.team, BgDefs.TeamName(f.team) + "' flag");
                    string s = f.state == "home" ? Theme.Tint("at its base", Theme.HexDim)
                        : f.state == "carried" ? "carried by " + BgDefs.Tinted(1 - f.team, f.carrier)
                            + (f.stacks > 0 ? Theme.Tint(string.Format("  (+{0:0}% damage taken)",
                                f.stacks * def.debuffPct * 100f), Theme.HexBad) : "")
                        : Theme.Tint(string.Format("dropped! back in {0:0} s",
                            Mathf.Max(0f, f.left - lag)), Theme.HexWarn);
                    sb.Append("\n" + owner + ": " + s);
                }
            else
            {
                sb.Append("\n");
                sb.Append(string.Join("   ", m.points.Select(p =>
                {
                    string name = p.owner >= 0 ? BgDefs.Tinted(p.owner, p.name)
                        : Theme.Tint(p.name, Theme.HexText);
                    if (p.contested) return name + Theme.Tint(" (contested)", Theme.HexWarn);
                    // A point shows capture progress only while a team is capturing and has made
                    // some headway. A contested point shows "(contested)" instead.
                    if (p.capTeam >= 0 && p.progress > 0f)
                        return name + BgDefs.Tinted(p.capTeam, string.Format(" {0:0}%",
                            p.progress * 100f));
                    return name;
                }).ToArray()));
            }
            if (BgClient.MyFlag != null)
                sb.Append("\n" + Theme.Tint("You carry the flag: bring it to your own flag (slowed)", Theme.HexGold));
            if (BgClient.Fallen)
                sb.Append("\n" + Theme.Tint(string.Format("You have fallen. Resurrection in {0:0} s",
                    Mathf.Max(0f, BgClient.RespawnAt - Time.time)), Theme.HexBad));
            return sb.ToString();
        }

        /// <summary>
        /// Takes scoreToWin from the server's map list entry with the same id when one exists.
        /// Otherwise it falls back to the local map definition.
        /// </summary>
        static int Goal(BgMapDef map)
        {
            BgInfo info = BgClient.Info;
            var wire = info == null ? null
                : info.maps.FirstOrDefault(x => x.id == map.id);
            return wire == null ? map.scoreToWin : wire.scoreToWin;
        }

        // The invite window: open while there is an invite to look at,
        // gone when the answer is in and the queue has dropped it.
        static void ReadyCheck(Player me)
        {
            BgInvite invite = BgClient.Status.invite;
            // The window is wanted only while the invite still has time left. When time runs out
            // it closes itself and _readyFor is cleared.
            bool should = me != null && invite != null && BgClient.InviteLeft > 0f;
            if (!should)
            {
                if (ReadyOpen) _ready.Close();
                _readyFor = null;
                return;
            }
            // The window is rebuilt if it was never made or has been destroyed. Both footer
            // buttons answer the server and then close the window.
            if (_ready == null || !_ready.Alive)
            {
                _ready = UiWindow.Create("BattlegroundReady", 520f, 270f, null, false, false, null,
                    new Vector2(0.5f, 1f), new Vector2(0f, -170f), new Vector2(0.5f, 1f));
                _readyText = UiKit.Fill(_ready.NewContent(), "", TextStyle.Body, Theme.Text,
                    TextAnchor.MiddleCenter, 8f, 0f, 8f, 0f);
                _readyText.horizontalOverflow = HorizontalWrapMode.Wrap;
                _ready.NewFooter();
                _ready.FooterButton("Leave queue", ButtonKind.Secondary,
                    delegate { BgClient.Request("decline"); _ready.Close(); }, true, 0f);
                _ready.FooterButton("Enter battle", ButtonKind.Primary,
                    delegate { BgClient.Accept(); _ready.Close(); }, true, 0f);
            }
            // The window opens itself only once per match id. If the player closes it, it stays
            // closed for that invite, and the text update below is skipped.
            if (_readyFor != invite.match)
            {
                _readyFor = invite.match;
                _ready.SetTitle("Battle ready", null);
                if (!_ready.IsOpen) _ready.Open();
            }
            if (!_ready.IsOpen) return;
            // invite.size is used for both sides, giving a format such as "5 v 5".
            string line = string.Format("{0} ({1}, {2} v {3}) is ready.\nEnter within {4:0} seconds.",
                Theme.Tint(invite.mapName, Theme.HexGold), invite.kind, invite.size, invite.size,
                BgClient.InviteLeft);
            if (_readyText.text != line) _readyText.text = line;
        }

        /// <summary>The match clock the rest of the game uses: m:ss.</summary>
        static string Clock(float seconds)
        {
            // Rounds to whole seconds and clamps negatives to zero, so expired timers read 0:00.
            // For example, 125.4 becomes 125 and shows as 2:05.
            int s = Mathf.Max(0, Mathf.RoundToInt(seconds));
            return string.Format("{0}:{1:00}", s / 60, s % 60);
        }
    }
}
