/*
 * Builds four hidden party plates on the HUD canvas and refreshes them each time Tick runs. Tick
 * fills plates from the top: first the other members of the player's own group, then, during a
 * cross-party visit, members who are elsewhere. Any plates left over are hidden. Draw and
 * DrawRemote reuse the same Slot objects, so each one rewrites every mark it owns and clears what
 * the other branch set. Shown and Marks read the active plates back as names or as a summary
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Mentor;
using ValheimMMO.Party;
using ValheimMMO.Server.Visit;
using ValheimMMO.Social;
using ValheimMMO.WowHud;

namespace ValheimMMO.UI
{
    // The party block: plates down the left side, one per other group member,
    // reading the status blips they already send. Locked to the left wall so the minimap and
    // everything else can own the rest of the screen edge. The leader has a crown; the highlighted
    // member is whoever the player has targeted, clicking a plate sets that target.
    public static class PartyFrame
    {
        /// <summary>
        /// One plate's UI pieces plus the state its callbacks read. Draw sets Member and clears
        /// Remote, DrawRemote does the opposite, and the click and menu handlers branch on whether
        /// Member is null.
        /// </summary>
        private sealed class Slot
        {
            public RectTransform Root;
            public CanvasGroup Group;
            public Image Leader;
            public Image Targeted;
            public Image Class;
            public Image Realm;
            public Image Voice;
            public Image Shield;
            /// <summary>
            /// Tooltip callbacks read these strings when the mark is hovered, so changing a string
            /// updates the hover text without reattaching anything.
            /// </summary>
            public string ClassName, RealmText, VoiceText;
            public ProgressBar Health;
            /// <summary>
            /// Class id whose colour the health bar currently carries, so the colour is only parsed
            /// again when the id changes; an empty string marks the default health colour used by
            /// remote rows.
            /// </summary>
            public string ShownClass;
            public ValheimMMO.Party.PartyMember Member;
            public string Remote, RemoteWhere;
        }

        /// <summary>
        /// Tick fills slots from index 0 upward and hides the rest, so after a Tick the active
        /// plates form an unbroken run from the top.
        /// </summary>
        static readonly List<Slot> Slots = new List<Slot>();

        /// <summary>
        /// The lowest frame that is actually up right now, or null. The group shield shelf hangs off it rather than off rows
        /// that are laid out but hidden.
        /// </summary>
        public static RectTransform LowestVisible()
        {
            // Scanning from the last slot returns the bottom-most active plate first.
            for (int i = Slots.Count - 1; i >= 0; i--)
                if (Slots[i].Root != null && Slots[i].Root.gameObject.activeSelf) return Slots[i].Root;
            return null;
        }

        /// <summary>
        /// Each row sits H + Gap = 44 units below the one before it, so row 0 is at y -204 and row
        /// 3 at -336, all 20 units in from the left edge.
        /// </summary>
        const float W = 220, H = 38, Top = -204f, Gap = 6f;
        // Members farther away than this are faded.
        public const float RangeFade = 40f;
        /// <summary>
        /// Leaves room for the class icon, which starts at x 5 and is 22 wide, so it ends at 27.
        /// </summary>
        const float BarX = 31f;

        public static void Create()
        {
            var canvas = UiKit.Canvas;
            // Without a canvas Slots is left as it was; on a first run it stays empty and Tick
            // returns at once.
            if (canvas == null) return;
            Slots.Clear();
            // Four slots cap how many rows can appear; Tick skips any members beyond that.
            for (int i = 0; i < 4; i++) Slots.Add(Build(canvas, i));
        }

        static Slot Build(Transform canvas, int index)
        {
            var s = new Slot();
            s.Root = UiKit.Rect("ValheimMMO_PartyMember" + index, canvas, new Vector2(0, 1), new Vector2(20, Top - index * (H + Gap)), new Vector2(W, H),
                new Vector2(0, 1));
            s.Group = s.Root.gameObject.AddComponent<CanvasGroup>();
            UiKit.Plate(s.Root, 0.88f);
            // The first handler targets the member. The second opens the member menu, or the
            // remote menu by name and location when Member is null.
            UiKit.ClickArea(s.Root, () => Click(s), () =>
            {
                if (s.Member != null) MemberMenu.Show(s.Member);
                else MemberMenu.ShowRemote(s.Remote, s.RemoteWhere);
            });
            s.Health = new ProgressBar(s.Root, new Vector2(0, 0.5f), new Vector2(BarX, 0), new Vector2(183, 26), Theme.Health, 15, new Vector2(0, 0.5f));
            // The absorb line floats above the bottom edge of the bar instead of laying over it, so the health number stays readable.
            var shieldFrame = UiKit.Rect("Shield", s.Health.Root, Vector2.zero, Vector2.one * 1.5f, new Vector2(0, 4f), Vector2.zero);
            s.Shield = UiKit.Img(shieldFrame, KitSprites.BarFill, new Color(0.88f, 0.96f, 1f, 0.85f));
            // Stays hidden until ShowShield finds an absorb of at least one point.
            s.Shield.enabled = false;
            var ring = UiKit.Stretch("Targeted", s.Root, -2);
            s.Targeted = UiKit.Img(ring, KitSprites.FrameThin, Theme.GoldBright, true);

            // Four compact marks: class (same art the character sheet uses), realm/voice status, party leader.
            s.Class = Mark(s.Root, "Class", new Vector2(0, 0.5f), new Vector2(5, 0), 22, null, () => s.ClassName);
            // Realm and Voice share the right-hand anchor with Voice 20 units further in; SetVoice
            // may move Voice into the Realm position.
            s.Realm = Mark(s.Root, "Realm", new Vector2(1, 0.5f), new Vector2(-24f, 0), 16, PartyIcons.Globe(), () => s.RealmText);
            s.Voice = Mark(s.Root, "Voice", new Vector2(1, 0.5f), new Vector2(-44f, 0), 16, PartyIcons.Headset(), () => s.VoiceText);
            s.Leader = Mark(s.Root, "Leader", new Vector2(0, 1), new Vector2(-6f, 7f), 18, PartyIcons.Crown(), () => "Party leader");
            // Plates start hidden; Draw or DrawRemote activates them.
            s.Root.gameObject.SetActive(false);
            return s;
        }

        /// <summary>
        /// Draws the member's damage absorb as a thin line along the health bar, sized against their max health.
        /// </summary>
        static void ShowShield(Slot s, ValheimMMO.Party.PartyMember m, MemberStatus st)
        {
            // Draw has already disabled the shield, so returning early leaves it hidden.
            if (!AllyBuffs.Enabled) return;
            // Finds the member's Player object by name among loaded players, ignoring case;
            // FirstOrDefault yields null when no such player is loaded.
            float shield = BuffDisplay.AbsorbOf(System.Linq.Enumerable.FirstOrDefault(Player.GetAllPlayers(),
                p => string.Equals(p.GetPlayerName(), m.Name, System.StringComparison.OrdinalIgnoreCase)));
            if (shield < 1f) return;
            float barW = s.Health.Root.rect.width - 3f;
            // For example, an absorb of 50 against a max health of 200 on a 183-wide bar gives
            // barW 180 and a width of 45. Max guards against a max health of zero, and Clamp01
            // stops the line at full width.
            s.Shield.rectTransform.sizeDelta = new Vector2(Mathf.Clamp01(shield / Mathf.Max(1f, st.MaxHealth)) * barW, 4f);
            s.Shield.enabled = true;
        }

        static Image Mark(RectTransform parent, string name, Vector2 anchor, Vector2 pos, float size, Sprite sprite, System.Func<string> hover)
        {
            var img = UiKit.Img(UiKit.Rect(name, parent, anchor, pos, new Vector2(size, size), new Vector2(0, 0.5f)), sprite, Color.white);
            img.preserveAspect = true;                  // keep the icon's proportions
            ItemTooltip.AttachText(img.gameObject, hover);
            // Marks stay hidden until their setter decides to show them.
            img.enabled = false;
            return img;
        }

        static void SetClass(Slot s, string classId)
        {
            // An empty or null id skips the registry lookup.
            var def = string.IsNullOrEmpty(classId) ? null : ClassRegistry.Get(classId);
            var sprite = Icons.Class(def);
            s.Class.enabled = sprite != null;
            // The sprite is only reassigned when it changes.
            if (sprite != null && s.Class.sprite != sprite) s.Class.sprite = sprite;
            s.ClassName = def != null ? def.Name : null;
        }

        static void SetVoice(Slot s, string name, bool rightmost)
        {
            var channel = VisitClient.VoiceOf(name);
            s.Voice.enabled = channel != null;
            if (channel == null) { s.VoiceText = null; return; }
            // Only the channel named "party" gets the good colour; any other channel is dimmed.
            s.Voice.color = channel == "party" ? Theme.Good : Theme.TextDim;
            s.VoiceText = channel == "party" ? "In party voice on Discord" : "In another voice channel on Discord";
            // When rightmost is true the headset takes the Realm position at -24, which is used
            // when the realm mark is hidden.
            s.Voice.rectTransform.anchoredPosition = new Vector2(rightmost ? -24f : -44f, 0);
        }

        static void Click(Slot s)
        {
            // Remote rows cannot be targeted.
            if (s.Member == null) return;
            var msg = TargetTracker.TargetMember(s.Member);
            // A message is shown only when TargetMember returns text.
            if (msg != null) Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, msg);
        }

        public static void Tick()
        {
            // Create has not built any slots yet.
            if (Slots.Count == 0) return;
            var me = Player.m_localPlayer;
            // Someone visiting from another party shows here too; nothing shows in a raid.
            bool showing = VisitClient.CrossPartyActive;
            // The frame shows only in a party or visit, never in a raid, and only with a local
            // player and a visible HUD; otherwise every plate is hidden below.
            bool shown = (PartyManager.InParty || showing) && !PartyManager.IsRaid && me != null && Hud.instance != null && !Hud.IsUserHidden();
            int row = 0;

            if (shown)
            {
                // Set to -1 when nothing is selected or the player has selected themself, so no
                // plate matches.
                long targetPeer = TargetTracker.Selected is Player tp && tp != me ? TargetTracker.PeerOf(tp) : -1;
                foreach (var m in PartyManager.Members)
                {
                    if (PartyManager.Self(m) || row >= Slots.Count) continue;                       // other members only
                    if (!PartyManager.InMyGroup(m)) continue;                                       // a re-split group shows separately
                    // Simulated members are never marked as targeted, whatever their PeerId.
                    Draw(Slots[row], m, me, !m.Simulated && m.PeerId == targetPeer);
                    row++;
                }
                // Visitors take the rows after the local members, stopping at the fourth slot.
                if (showing) foreach (var r in VisitClient.XElsewhere())
                    {
                        if (row >= Slots.Count) break;
                        DrawRemote(Slots[row], r);
                        row++;
                    }
            }
            // Hides every row past the last one drawn, calling SetActive only on plates that are
            // still active.
            for (; row < Slots.Count; row++)
                if (Slots[row].Root.gameObject.activeSelf) Slots[row].Root.gameObject.SetActive(false);
        }

        /// <summary>Rows currently on screen.</summary>
        public static string[] Shown()
        {
            // Remote rows are labelled with the name and location joined by two spaces.
            return Slots.Where(x => x.Root != null && x.Root.gameObject.activeSelf)
                        .Select(x => x.Member != null ? x.Member.Name : x.Remote + "  " + x.RemoteWhere).ToArray();
        }

        /// <summary>Which art each shown row is carrying.</summary>
        public static object Marks()
        {
            // Hidden marks report null instead of their last text.
            return Slots.Where(x => x.Root != null && x.Root.gameObject.activeSelf)
                .Select(x => new
                {
                    name = x.Member != null ? x.Member.Name : x.Remote,
                    local = x.Member != null,
                    where = x.RemoteWhere,
                    leader = x.Leader.enabled,
                    cls = x.Class.enabled ? x.ClassName : null,
                    realm = x.Realm.enabled ? x.RealmText : null,
                    voice = x.Voice.enabled ? x.VoiceText : null,
                    alpha = x.Group.alpha
                }).ToArray();
        }

        static void DrawRemote(Slot s, VisitClient.XMember x)
        {
            if (!s.Root.gameObject.activeSelf) s.Root.gameObject.SetActive(true);
            s.Member = null;
            s.Remote = x.Name;
            Dungeons.DungeonAfflictions.DrawOnPlate(s.Root, null);
            s.RemoteWhere = x.Where;
            // Puts back the default bar colour that a local member's class colour may have
            // replaced.
            if (s.ShownClass != "") { s.ShownClass = ""; s.Health.SetColor(Theme.Health); }
            SetClass(s, x.Cls);
            s.Leader.enabled = VisitClient.XLeads(x.Name);
            s.Targeted.enabled = false;
            s.Shield.enabled = false;
            // Only the states online and travelling show the realm globe.
            bool online = x.State == "online" || x.State == "travelling";
            s.Realm.enabled = online;
            s.RealmText = x.State == "travelling" ? "Travelling to " + x.RealmName : "On " + x.RealmName;
            // An offline visitor has no globe, so the headset moves into the rightmost position.
            SetVoice(s, x.Name, !online);
            s.Health.Set(0f, x.Name + "  " + Theme.Tint(x.Where, Theme.HexDim));
            // Remote rows show an empty bar at 0.6 opacity.
            s.Group.alpha = 0.6f;
        }

        static void Draw(Slot s, ValheimMMO.Party.PartyMember m, Player me, bool targeted)
        {
            if (!s.Root.gameObject.activeSelf) s.Root.gameObject.SetActive(true);
            s.Member = m;
            s.Remote = null;
            Dungeons.DungeonAfflictions.DrawOnPlate(s.Root, null);
            s.Shield.enabled = false;
            if (s.ShownClass != m.ClassId)
            {
                s.ShownClass = m.ClassId;
                var cdef = ClassRegistry.Get(m.ClassId);
                Color c;
                // Falls back to the theme health colour when the class is unknown or its hex
                // string does not parse.
                s.Health.SetColor(cdef != null && ColorUtility.TryParseHtmlString(cdef.ColorHex, out c) ? c : Theme.Health);
            }
            SetClass(s, m.ClassId);
            s.Realm.enabled = false;
            s.RealmText = null;
            SetVoice(s, m.Name, true);
            // During a visit the leader comes from the visit client; otherwise a plate is the
            // leader when its peer id matches the leader's.
            s.Leader.enabled = VisitClient.CrossPartyActive
                ? VisitClient.XLeads(m.Name)
                : (!m.Simulated && m.PeerId == PartyManager.LeaderPeer);
            s.Targeted.enabled = targeted;

            string name = PartyManager.DisplayName(m) + MentorClient.Tag(m.Name);
            string speaking = VoiceChat.SpeakingTag(m.Name);
            if (speaking != null)
                name = name + "  " + Theme.Tint(char.ToUpperInvariant(speaking[0]) + speaking.Substring(1), Theme.HexGood);
            // Showcase simulated members take their fill from ShowcaseStats at full opacity; other
            // simulated members show a full bar at 0.8.
            if (m.Simulated && PartyManager.Showcase)
            {
                PartyManager.ShowcaseStats(m, out int _, out float fill, out float _);
                s.Health.Set(fill, name);
                s.Group.alpha = 1f;
                return;
            }
            if (m.Simulated) { s.Health.Set(1f, name); s.Group.alpha = 0.8f; return; }

            // A missing or stale status shows as Offline, and a dead member shows as Dead, both
            // dimmed to 0.6.
            PartyManager.Status.TryGetValue(m.PeerId, out var st);
            if (st == null || !st.Fresh)
                { s.Health.Set(0f, name + "  " + Theme.Tint("Offline", Theme.HexDim)); s.Group.alpha = 0.6f; return; }
            if (st.Dead)
                { s.Health.Set(0f, name + "  " + Theme.Tint("Dead", Theme.HexBad)); s.Group.alpha = 0.6f; return; }

            // For example, 75 of 300 health fills a quarter of the bar; Max guards against a max
            // health of zero.
            s.Health.Set(st.Health / Mathf.Max(1f, st.MaxHealth), name);
            ShowShield(s, m, st);
            Dungeons.DungeonAfflictions.DrawOnPlate(s.Root, m.Name);
            // Members more than RangeFade (40) units from the player drop to 0.55 opacity.
            s.Group.alpha = Vector3.Distance(me.transform.position, st.Position) > RangeFade ? 0.55f : 1f;
        }
    }
}
