using System.Text;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Dungeons;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The dungeon run at a glance: how many bosses are down, how much of the floor is clear, which chests were taken, which keys the party is holding, and the run's quests with a line per objective. It folds to a title bar, it stands back while the inventory or the big map is up, and it does not exist off a run.
    /// </summary>
    public static class DungeonTracker
    {
        /// <summary>
        /// The panel width and the inner padding; the padding also sets how far the collapse button
        /// sits from the right edge.
        /// </summary>
        const float W = 300f, Pad = 12f;
        static RectTransform _root, _content;
        static Text _title, _head, _lines;
        static Button _collapse;
        static bool _folded;
        static float _next;

        public static bool Shown => _root != null && _root.gameObject.activeSelf;
        /// <summary>
        /// Empty while hidden, so a reader never gets stale text from a tracker that is off screen.
        /// </summary>
        public static string Text => Shown ? _title.text + "\n" + _head.text + "\n" + _lines.text : "";

        /// <summary>
        /// With no canvas this returns and leaves _root null, so Tick tries again on its next call.
        /// </summary>
        static void Create()
        {
            var canvas = UiKit.Canvas;
            if (canvas == null)
            {
                return;
            }

            // Pinned to the top-right corner, 20 in from the right and 330 down. The height of 80
            // is only a start, because Refresh sizes the panel to its content.
            _root = UiKit.Rect("ValheimMMO_DungeonTracker", canvas, new Vector2(1f, 1f), new Vector2(-20f, -330f), new Vector2(W, 80f), new Vector2(1f, 1f));
            UiKit.Plate(_root, 0.9f, true);

            _content = UiKit.Stretch("Content", _root, 0f);
            var layout = _content.gameObject.AddComponent<VerticalLayoutGroup>();

            // Twelve either side, six on top, ten under, three between the lines.
            layout.padding = new RectOffset((int)Pad, (int)Pad, 6, 10);
            layout.spacing = 3f;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            // The title bar carries the collapse button that folds the tracker away.
            var bar = UiKit.Rect("Bar", _content, new Vector2(.5f, .5f), Vector2.zero, new Vector2(100f, 28f));
            bar.gameObject.AddComponent<LayoutElement>().preferredHeight = 28f;

            _title = UiKit.Fill(bar, "", TextStyle.SmallBold, Theme.GoldBright, TextAnchor.MiddleLeft, 0f, 0f, 40f, 0f);
            // The title never wraps. The 40 right inset keeps it clear of the button.
            _title.horizontalOverflow = HorizontalWrapMode.Overflow;

            // Folding clears the cache and the throttle so the next Tick redraws at once. The
            // offset puts the right edge 2 in from the border (-12 + 10).
            _collapse = UiKit.Button(bar, "-", ButtonKind.Secondary, new Vector2(1f, .5f), new Vector2(-Pad + 10f, 0f), 34f, () => {
                _folded = !_folded;
                _shown = "";
                _next = 0f;
            });

            ((RectTransform)_collapse.transform).pivot = new Vector2(1f, .5f);
            HoverTip.Add(bar, "The dungeon tracker: bosses, the creatures cleared, the chests opened, keys found, the run's quests and your lockout. The minus folds it.");

            // Creation order is layout order: bar, then the head line, then the lines.
            _head = Line(TextStyle.BodyBold, Theme.Text);
            _lines = Line(TextStyle.Small, Theme.TextDim);
            // Starts hidden. Tick alone decides when it is shown.
            _root.gameObject.SetActive(false);
        }

        static Text Line(TextStyle style, Color color)
        {
            var l = UiKit.MakeText(_content, "", style, color, TextAnchor.UpperLeft);
            l.horizontalOverflow = HorizontalWrapMode.Wrap;
            l.supportRichText = true;
            return l;
        }

        public static void Tick()
        {
            // The panel is only built once a run is under way, and it is kept afterwards.
            bool inside = DungeonSystemsClient.InRun && Player.m_localPlayer != null && Hud.instance != null && !Hud.IsUserHidden();
            if (_root == null)
            {
                if (inside)
                {
                    Create();
                }

                if (_root == null)
                {
                    return;
                }
            }

            bool show = inside && !InventoryGui.IsVisible() && (Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large);
            if (_root.gameObject.activeSelf != show)
            {
                _root.gameObject.SetActive(show);

                // Coming back on must redraw, however little has changed since the flag was lowered.
                _shown = "";
            }

            // The throttle allows a redraw at most four times a second.
            if (!show || Time.time < _next)
            {
                return;
            }

            _next = Time.time + 0.25f;
            // Current can be null, and Refresh then leaves the panel as it was.
            Refresh(DungeonSystemsClient.Current);
        }

        /// <summary>
        /// The key of the last drawn state. Matching it skips every UI write and the layout pass.
        /// </summary>
        static string _shown = "";

        static void Refresh(DungeonSystemsClient.Track t)
        {
            if (t == null)
            {
                return;
            }

            // The tier tag is shown only for a mythic level above zero.
            string title = t.Name + (t.Mythic > 0 ? "  " + Theme.Tint(Mythic.TierName(t.Mythic), Theme.HexDim) : "");

            // The chest count appears only when the dungeon has chests.
            string head = $"Bosses {t.BossesDown}/{t.Bosses.Count}    Creatures cleared {t.TrashPct}%" + (t.ChestIds.Count > 0 ? $"    Chests {t.ChestsOpened.Count}/{t.ChestIds.Count}" : "");

            var sb = new StringBuilder();

            // A collapsed tracker never builds its lines, so the cache below is checked against the state too or re-opening it would find the same string and stay empty.
            if (!_folded)
            {
                // A boss not yet seen keeps its place in the count but is not named.
                var def = DungeonData.Get(t.Id);
                for (int i = 0; i < t.Bosses.Count; i++)
                {
                    var entry = t.Bosses[i];
                    string text = entry.Key;
                    bool down = entry.Value;
                    // Bosses are matched to their ids by index. A missing definition or a short id
                    // list gives null, and that boss is then named.
                    var boss = def != null && i < t.BossIds.Count ? def.Boss(t.BossIds[i]) : null;
                    bool seen = down || boss == null || Progression.Seen.DungeonBoss(Player.m_localPlayer, def, boss);

                    string line = seen ? text : "A foe deeper in";
                    // Three looks: green "defeated", plain for seen, greyed for an unnamed one.
                    sb.Append(down ? Theme.Tint(line + "  defeated", Theme.HexGood) : seen ? line : Theme.Tint(line, Theme.HexMuted)).Append('\n');
                }

                if (t.Keys.Count > 0)
                {
                    sb.Append(Theme.Tint("Keys: " + string.Join(", ", t.Keys.ToArray()), Theme.HexGold)).Append('\n');
                }

                // Every quest under its own heading, with its objectives beneath it.
                foreach (var q in t.Quests)
                {
                    sb.Append('\n').Append(Theme.Tint(q.Name + (q.Done ? "  (complete)" : ""), q.Done ? Theme.HexGood : Theme.HexGold)).Append('\n');
                    foreach (var o in q.Objectives)
                    {
                        string ol = $"  {o.Text}  {o.Have}/{o.Need}";
                        // An objective counts as done at Have >= Need, so an overshoot such as 7/5
                        // is also greyed.
                        sb.Append(o.Have >= o.Need ? Theme.Tint(ol, Theme.HexMuted) : ol).Append('\n');
                    }
                }

                // The lockout is the last line.
                sb.Append('\n').Append(
                    t.Saved == 0
                        ? "Not saved to any boss here."
                        : $"Saved to {t.Saved}/{t.Bosses.Count} bosses (no loot from them) for {t.ResetHours:0.#} h.");
            }

            string full = sb.ToString().TrimEnd('\n');
            string key = title + "|" + head + "|" + full + "|" + _folded;
            if (key == _shown)
            {
                return;
            }

            _shown = key;
            _title.text = title;
            _head.text = head;
            // Only the title bar stays visible while folded.
            _head.gameObject.SetActive(!_folded);
            _lines.text = full;
            _lines.gameObject.SetActive(full.Length > 0);
            UiKit.SetLabel(_collapse, _folded ? "+" : "-");
            // The layout is rebuilt first so the preferred height below matches the new text.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            _root.sizeDelta = new Vector2(W, LayoutUtility.GetPreferredHeight(_content));
        }
    }

}
