using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Party;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Raid layout: up to six groups, each a header above its members' compact health bars,
    /// all on one panel anchored near the top-left of the screen.
    /// </summary>
    public static class RaidFrame
    {
        /// <summary>The built panel while it is on screen, else null.</summary>
        public static RectTransform VisibleRoot =>
            _root != null && _root.gameObject.activeSelf ? _root : null;

        private const float Top = -204f;
        private const float CellW = 116f;
        private const float CellH = 20f;
        private const float CellGap = 3f;
        private const float ColGap = 8f;
        private const float HeaderH = 18f;
        private const float Pad = 8f;
        private const int Columns = 4;

        private class Cell
        {
            public PartyMember Member;
            public ProgressBar Bar;
            public CanvasGroup Group;
            public Color ClassColor;
        }

        private static readonly List<Cell> Cells = new List<Cell>();

        private static RectTransform _root;
        private static string _built;
        private static float _nextUpdate;

        /// <summary>Rebuilds when the roster changes; redraws the bars four times a second.</summary>
        public static void Tick()
        {
            Player me = Player.m_localPlayer;
            // Hiding only deactivates the panel, so coming back reuses it unless the signature
            // changed meanwhile.
            if (!PartyManager.IsRaid || !PartyManager.InParty || me == null || Hud.instance == null || Hud.IsUserHidden() || UiKit.Canvas == null)
            {
                if (_root != null) _root.gameObject.SetActive(false);
                return;
            }

            // Who is where can change on a re-form; everything else ticks in place.
            string sig = string.Join("|", PartyManager.Members.Select(m => m.Key + ":" + m.Group + ":" + m.ClassId + ":" + m.Assistant)) + "|" + PartyManager.LeaderPeer;
            // The signature holds only seating (key, group, class, assistant flag, leader).
            // Health, names and status change without a rebuild, and any seating change rebuilds
            // the whole panel.
            if (_root == null || sig != _built) Build(sig);
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
            if (Time.time < _nextUpdate) return;
            _nextUpdate = Time.time + 0.25f;

            foreach (Cell c in Cells) Draw(c, me);
        }

        private static void Build(string sig)
        {
            _built = sig;
            // Every cell, bar and click handler is remade from scratch. Cells is cleared so Draw
            // never touches bars on the destroyed panel.
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            Cells.Clear();

            // Up to four groups sit side by side; more than that wrap into rows of three.
            var groups = Enumerable.Range(0, 6).Select(g => PartyManager.Members.Where(m => m.Group == g).ToList()).Select((list, g) => new { g, list }).Where(x => x.list.Count > 0).ToList();
            // For example, four groups fit in one row of four, while five groups become three
            // columns over two rows.
            int cols = groups.Count > Columns ? 3 : Columns;
            int colCount = Mathf.Min(cols, Mathf.Max(1, groups.Count));
            int rows = Mathf.CeilToInt((float)groups.Count / cols);
            // Bars step by the frame's unit (23px under a 20px bar) and the header stands alone
            // above them — deliberate: a name printed over a bar is an unreadable name AND an
            // unreadable bar.
            float unit = CellH + CellGap;
            float colW = CellW + ColGap;
            // Fixed height rather than member count: an 18px header plus five 23px bar units is
            // 133.
            float rowH = 133f;
            // For example, three columns give 16 + 3·116 + 2·8 = 380 wide.
            float panelW = Pad * 2 + colCount * CellW + (colCount - 1) * ColGap;
            float panelH = Pad * 2 + rows * rowH + (rows - 1) * ColGap;

            _root = UiKit.Rect("ValheimMMO_RaidFrame", UiKit.Canvas, new Vector2(0f, 1f), new Vector2(20f, Top), new Vector2(panelW, panelH), new Vector2(0f, 1f));
            UiKit.Plate(_root, 0.85f, true);

            for (int i = 0; i < groups.Count; i++)
            {
                float x = Pad + (i % cols) * colW;
                float y = -Pad - (i / cols) * (rowH + ColGap);
                bool mine = groups[i].g == PartyManager.MyGroup;
                UiKit.Label(_root, mine ? $"Group {groups[i].g + 1} (yours)" : $"Group {groups[i].g + 1}", TextStyle.Caption, mine ? Theme.GoldBright : Theme.TextDim, TextAnchor.MiddleLeft, new Vector2(0f, 1f), new Vector2(x + 58f, y - 9f), new Vector2(CellW, HeaderH));

                for (int n = 0; n < groups[i].list.Count; n++)
                {
                    PartyMember p = groups[i].list[n];
                    ClassDef cls = ClassRegistry.Get(p.ClassId);
                    // Falls back to the plain health colour when the class is unknown or its hex
                    // won't parse.
                    Color color = cls != null && ColorUtility.TryParseHtmlString(cls.ColorHex, out Color parsed) ? parsed : Theme.Health;
                    // Below the header, on the bar's own pitch — not packed together to save space.
                    var bar = new ProgressBar(_root, new Vector2(0f, 1f), new Vector2(x, y - HeaderH - n * unit - 10f), new Vector2(CellW, CellH), color, 15, new Vector2(0f, 0.5f));

                    var cell = new Cell { Member = p, Bar = bar, ClassColor = color, Group = bar.Root.gameObject.AddComponent<CanvasGroup>() };
                    UiKit.ClickArea(bar.Root, () => { string who = WowHud.TargetTracker.TargetMember(p); if (who != null) Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, who); }, () => MemberMenu.Show(p));
                    Cells.Add(cell);
                }
            }
        }

        private static void Draw(Cell c, Player me)
        {
            PartyMember p = c.Member;
            string name = PartyManager.DisplayName(p);
            // Long names are cut to 11 characters plus a dot, so no label exceeds 12.
            if (name.Length > 12) name = name.Substring(0, 11) + ".";
            // Simulated members never get the leader tint. A leader who is also an assistant shows
            // only the leader tint.
            if (p.PeerId == PartyManager.LeaderPeer && !p.Simulated) name = Theme.Tint(name, Theme.HexGold);
            else if (p.Assistant) name = Theme.Tint("+", Theme.HexGoldDim) + name;

            if (PartyManager.Self(p))
            {
                // The local player reads its own health directly. The floor of 1 keeps a zero max
                // health from dividing by zero.
                c.Bar.Set(me.GetHealth() / Mathf.Max(1f, me.GetMaxHealth()), name);
                c.Group.alpha = 1f;
                return;
            }

            // A simulated raid being shown off draws at its showcase health, fully opaque.
            if (p.Simulated && PartyManager.Showcase)
            {
                PartyManager.ShowcaseStats(p, out _, out float shp, out _);
                c.Bar.Set(shp, name);
                c.Group.alpha = 1f;
                return;
            }
            if (p.Simulated) { c.Bar.Set(1f, name); c.Group.alpha = 0.8f; return; }

            PartyManager.Status.TryGetValue(p.PeerId, out MemberStatus s);
            // A missing or stale status is shown as offline before the dead check, so a stale dead
            // member reads "off".
            if (s == null || !s.Fresh) { c.Bar.Set(0f, name + " " + Theme.Tint("off", Theme.HexDim)); c.Group.alpha = 0.45f; return; }
            if (s.Dead) { c.Bar.Set(0f, name + " " + Theme.Tint("dead", Theme.HexBad)); c.Group.alpha = 0.7f; return; }
            c.Bar.Set(s.Health / Mathf.Max(1f, s.MaxHealth), name);
            // Members more than 40 units away are dimmed.
            c.Group.alpha = Vector3.Distance(me.transform.position, s.Position) > 40f ? 0.55f : 1f;
        }
    }
}
