/*
 * Draws a small status plate at the top of the screen for the group finder, runs the ready-check
 * window, and toasts a hint once when the player comes near a dungeon or raid entrance. Tick is
 * the single entry point: it runs the ready check and the entrance hint first, then decides
 * whether the plate should show at all, builds it lazily, and refreshes its text, height and
 * vertical offset at most four times a second. All state sits in static fields, so the plate and
 * the ready window are created once and reused while they stay alive. Data comes from
 * FinderClient.Status and the client's timers, and the battleground client's state only pushes the
 * plate lower.
 */
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Dungeons;
using ValheimMMO.Finder;
using ValheimMMO.Map;
using ValheimMMO.Raids;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Three things that otherwise look dead: the line you are in, the group that is ready for you, and a
    /// reminder just as you stand at an entrance.
    /// </summary>
    public static class FinderHud
    {
        /// <summary>
        /// Null until the first tick that needs the plate, which is why the public properties check
        /// for null.
        /// </summary>
        static RectTransform _root;
        static Text _text;
        /// <summary>
        /// Next time the plate's text and layout may refresh; set 0.25 s ahead on each refresh.
        /// </summary>
        static float _next;
        /// <summary>
        /// Next time the entrance check may run, once a second.
        /// </summary>
        static float _nextHint;

        static UiWindow _ready;
        static Text _readyText;
        /// <summary>
        /// Id of the ready check the window was last opened for. A new id reopens the window, while
        /// the same id after the window was closed leaves it closed.
        /// </summary>
        static string _readyFor;

        public static bool ReadyOpen => _ready != null && _ready.IsOpen;
        public static bool QueueShown => _root != null && _root.gameObject.activeSelf;
        public static string QueueText => _text != null ? _text.text : "";

        /// <summary>
        /// Call once per frame; the ready check and hint run even when the plate itself is hidden.
        /// </summary>
        public static void Tick()
        {
            Player me = Player.m_localPlayer;
            ReadyCheck(me);
            Hint(me);

            FinderStatus status = FinderClient.Status;
            // The plate appears only while there is something to report: a queue, a pending
            // summon, or a summon cast in progress.
            bool show = me != null && Hud.instance != null && !Hud.IsUserHidden() && UiKit.Canvas != null
                        && (status.queues.Count > 0 || status.summon != null || FinderClient.Casting);
            if (!show)
            {
                // Hidden, not destroyed, so the next shown tick reuses the same objects.
                if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                return;
            }

            if (_root == null) Build();
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
            // Showing and hiding react every frame; only the content rebuild is throttled.
            if (Time.time < _next) return;
            _next = Time.time + 0.25f;

            string content = Text(status);
            if (_text.text != content) _text.text = content;
            // Each text line gets 24 px plus 16 px of padding, so two lines give 16 + 2 * 24 = 64.
            float height = 16f + content.Split('\n').Length * 24f;
            // The 0.5 px tolerance skips layout writes when nothing really changed.
            if (Mathf.Abs(_root.sizeDelta.y - height) > 0.5f) _root.sizeDelta = new Vector2(_root.sizeDelta.x, height);

            // Below the compass and, when shown, the battleground line.
            bool stacked = BgClient.Entered != null || BgClient.Status.queued || BgClient.Status.invite != null;
            // Anchored at the top, so a negative y moves down; a battleground line adds another 70
            // px.
            float y = -(14f + Compass.Reserved + (stacked ? 70f : 0f));
            if (Mathf.Abs(_root.anchoredPosition.y - y) > 0.5f) _root.anchoredPosition = new Vector2(0f, y);
        }

        static void Build()
        {
            _root = UiKit.Rect("ValheimMMO_FinderHud", UiKit.Canvas, new Vector2(0.5f, 1f), new Vector2(0f, -14f), new Vector2(620f, 60f), new Vector2(0.5f, 1f));
            // The plate lets clicks through to whatever lies underneath.
            _root.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
            UiKit.Plate(_root, 0.82f);
            _text = UiKit.Fill(_root, "", TextStyle.Hud, Theme.Text, TextAnchor.MiddleCenter, 12f, 6f, 12f, 6f);
            _text.horizontalOverflow = HorizontalWrapMode.Wrap;
            _text.supportRichText = true;
        }

        static string Text(FinderStatus s)
        {
            var lines = new List<string>();
            // Only the first queue is shown on the plate.
            FinderQueueView mine = s.queues.FirstOrDefault();
            if (mine != null)
            {
                // Counted up from the server's last count, so it moves between answers.
                float waited = mine.since + (Time.time - FinderClient.StatusAt);
                // A negative estimate shows nothing, under 45 s reads as about a minute, otherwise
                // minutes rounded up: 100 s gives ceil(1.67) = 2 min.
                string estimate = mine.estimate < 0 ? ""
                    : mine.estimate < 45 ? "   about a minute left"
                    : $"   about {Mathf.CeilToInt(mine.estimate / 60f)} min left";
                lines.Add($"{Theme.Tint("Group finder", Theme.HexDim)}: {Theme.Tint(mine.name, Theme.HexGold)}"
                    + (mine.tier > 0 ? $" {Mythic.TierName(mine.tier)}" : "") + $"   {FinderRoles.Names(mine.roles)}   {Clock(waited)}{Theme.Tint(estimate, Theme.HexDim)}");
                lines.Add(Theme.Tint("/finder leave  ends the queue", Theme.HexMuted));
            }
            if (FinderClient.Casting)
                lines.Add($"{Theme.Tint("Summoned to", Theme.HexDim)} {Theme.Tint(s.summon?.name ?? "the entrance", Theme.HexGold)} in {FinderClient.CastLeft:0} s   "
                    + Theme.Tint("(damage breaks it; /finder cancel stops it)", Theme.HexMuted));
            else if (s.summon != null)
                lines.Add(Theme.Tint("Your group waits at", Theme.HexDim) + " " + Theme.Tint(s.summon.name, Theme.HexGold) + "   "
                          + Theme.Tint("/finder go  takes you there", Theme.HexMuted));
            return string.Join("\n", lines.ToArray());
        }

        // --- The ready check

        static void ReadyCheck(Player me)
        {
            // The window closes once the check is gone or its timer has run out.
            FinderReadyView ready = FinderClient.Status.ready;
            if (me == null || ready == null || FinderClient.ReadyLeft <= 0f)
            {
                if (ReadyOpen) _ready.Close();
                // Cleared so a later check, even with the same id, opens the window again.
                _readyFor = null;
                return;
            }
            // Recreated if the window was never built or has been destroyed.
            if (_ready == null || !_ready.Alive)
            {
                _ready = UiWindow.Create("FinderReady", 520f, 300f, null, false, false, null, new Vector2(0.5f, 1f), new Vector2(0f, -170f), new Vector2(0.5f, 1f));
                _readyText = UiKit.Fill(_ready.NewContent(), "", TextStyle.Body, Theme.Text, TextAnchor.MiddleCenter, 8f, 0f, 8f, 0f);
                _readyText.horizontalOverflow = HorizontalWrapMode.Wrap;
                _readyText.supportRichText = true;
                _ready.NewFooter();
                _ready.FooterButton("Decline", ButtonKind.Secondary, () => FinderClient.Decline());
                _ready.FooterButton("Accept", ButtonKind.Primary, () => FinderClient.Accept());
            }
            // Title and opening happen only once per check id.
            if (_readyFor != ready.id)
            {
                _readyFor = ready.id;
                _ready.SetTitle("Group found", null);
                if (!_ready.IsOpen) _ready.Open();
            }
            // Text is not updated while the player has the window closed.
            if (!_ready.IsOpen) return;

            // Before answering, the player sees size, role and time to accept; afterwards only the
            // accept count and time left.
            string content = ready.answered
                ? $"{Theme.Tint(ready.name, Theme.HexGold)}: waiting for the others ({ready.accepted} of {ready.total} accepted).\n{FinderClient.ReadyLeft:0} seconds left."
                : $"{Theme.Tint(ready.name, Theme.HexGold)}{(ready.tier > 0 ? " " + Mythic.TierName(ready.tier) : "")}: a group of {ready.size} is ready.\nYou are the {Theme.Tint(ready.role.ToLowerInvariant(), Theme.HexGold)}. Accept within {FinderClient.ReadyLeft:0} seconds.\n{ready.accepted} of {ready.total} have accepted.";
            if (_readyText.text != content) _readyText.text = content;
            // Esc declines while you have not answered yet.
            if (!ready.answered && UiKit.EscPressed()) FinderClient.Decline();
        }

        // --- The reminder at an entrance

        static void Hint(Player me)
        {
            // Throttled to one check per second.
            if (me == null || Time.time < _nextHint) return;
            _nextHint = Time.time + 1f;
            // No hint while queued or when far above the ground; clearing _hintNear lets the same
            // entrance count as new afterwards.
            if (FinderClient.Queued || me.transform.position.y > 1000f)
            {
                _hintNear = "";
                return;
            }
            Vector3 at = me.transform.position;
            string near = "";
            string pretty = "";
            // Dungeons are checked before raids; keys carry a d: or r: prefix so ids from the two
            // lists cannot collide. Distance is horizontal only, within 40 m.
            foreach (var d in DungeonBuilt.All)
                if (Utils.DistanceXZ(at, RaidDefs.Entrance(d.layout)) < 40f) { near = "d:" + d.id; pretty = d.name; break; }
            if (near == "")
                foreach (var r in RaidDefs.All)
                    if (Utils.DistanceXZ(at, RaidDefs.Entrance(r)) < 40f) { near = "r:" + r.id; pretty = r.name; break; }
            // Acts only when the nearest entrance changes, so standing still does not repeat the
            // toast.
            if (near == _hintNear) return;
            _hintNear = near;
            // Once per place per session.
            if (near != "" && Hinted.Add(near))
                Toast.Show(pretty + ": find a group here with /finder" + (near.StartsWith("d:") ? " (or Alt + E on the stone)" : ""),
                    Theme.Gold, 5f);
        }
        /// <summary>
        /// Entrances already hinted; never cleared here, so it lasts as long as the process does.
        /// </summary>
        static readonly HashSet<string> Hinted = new HashSet<string>();
        static string _hintNear = "";

        static string Clock(float seconds)
        {
            // Rounds and clamps below zero: 125.4 s gives 125, shown as 2:05.
            int s = Mathf.Max(0, Mathf.RoundToInt(seconds));
            return $"{s / 60}:{s % 60:00}";
        }
    }
}
