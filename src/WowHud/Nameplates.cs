using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Npcs;
using ValheimMMO.Party;
using ValheimMMO.Professions;
using ValheimMMO.Pvp;
using ValheimMMO.Social;
using ValheimMMO.UI;
using ValheimMMO.World;
using Icons = ValheimMMO.Classes.Icons;

namespace ValheimMMO.WowHud
{
    /// <summary>
    /// Health bars with names over the creatures around you, and the creature under your cross-hair, in place
    /// of Valheim's own small bars. A pool of rows follows creatures through the camera.
    /// </summary>
    [HarmonyPatch]
    public static class Nameplates
    {
        static readonly string[] TextModes = { "None", "Percent", "Value" };

        // At most this many plates at once.
        public const int MaxPlates = 20;
        const float RefreshEvery = 0.2f;
        const float NameRise = 11f;

        static readonly int[] Widths = { 70, 90, 110, 140, 180, 240 };
        static readonly int[] Heights = { 5, 7, 9, 12, 16, 22 };
        static readonly float[] Scales = { 0.7f, 0.85f, 1f, 1.25f, 1.5f, 2f };

        static ConfigEntry<bool> _enabled, _onlyHurt, _level, _name, _friendly, _alwaysPlayers, _partyPlates, _guildPlates;
        static ConfigEntry<float> _range, _scale;
        static ConfigEntry<int> _width, _height;
        static ConfigEntry<string> _text;

        static RectTransform _container;
        static readonly Stack<Plate> Pool = new Stack<Plate>();
        static readonly Dictionary<Character, Plate> Active = new Dictionary<Character, Plate>();
        static readonly List<Character> Candidates = new List<Character>();
        static readonly List<Character> Gone = new List<Character>();
        static float _nextRefresh;
        static string _builtFor;

        // Class, level and guild the local player publishes on its own ZDO when they change, so other
        // clients read them off their copy without any message.
        static readonly int ClassKey = "ValheimMMO.NetClass".GetStableHashCode();
        static readonly int LevelKey = "ValheimMMO.NetLevel".GetStableHashCode();
        static readonly int GuildKey = "ValheimMMO.NetGuild".GetStableHashCode();
        const string GuildOpen = "<", GuildClose = ">";
        static string _sentClass, _sentGuild;
        static int _sentLevel;

        /// <summary>
        /// One pooled nameplate: its UI pieces and the state of the creature it follows.
        /// </summary>
        public sealed class Plate
        {
            public RectTransform Root, Icons, FillRect;
            public CanvasGroup Group;
            public Image Fill, Frame;
            public Text Name, Hp;
            public Character Who;
            public float TopOffset, Distance;
            public bool IsTarget, Friendly, Hidden;
            public string NameLine, HpLine;
            public int Level;
            public string ClassName;
            // The creature is fighting you; where Place last put the bar (screen point, depth) and whether it showed.
            public bool Mine, OnScreen;
            public float X, Y, Depth;
            public float MaxHp => Who != null ? Who.GetMaxHealth() : 0f;
            public bool Boss => Who != null && Who.IsBoss();
            public string HpText => HpLine ?? "";
            public readonly List<Image> DebuffIcons = new List<Image>();
            public float Shown = 1f, Goal = 1f;
        }

        /// <summary>
        /// Reflection handles into EnemyHud's private HUD data, looked up once.
        /// </summary>
        sealed class FieldInfoCache
        {
            public FieldInfo Dict = AccessTools.Field(typeof(EnemyHud), "m_huds");
            public FieldInfo Character, Gui, Name;
        }

        static FieldInfoCache _huds;

        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Nameplates", "Enabled", true, "Health bars with names over the creatures around you (Valheim's own small bars are hidden while on; bosses keep theirs). Off: no nameplates on this realm, Valheim's own bars show");
            _range = ServerConfig.Bind(config, "Nameplates", "Range", 40f, "How far away (m) creatures get a nameplate on this realm, 10-100 (scope goggles reach farther)");
            _onlyHurt = config.Bind("Nameplates", "OnlyInCombat", false, "Only creatures that are hurt, after you or your target get a nameplate");
            _width = config.Bind("Nameplates", "Width", 110, new ConfigDescription("Width of the health bar in points", new AcceptableValueRange<int>(50, 300)));
            _height = config.Bind("Nameplates", "Height", 9, new ConfigDescription("Height of the health bar in points", new AcceptableValueRange<int>(4, 32)));
            _scale = config.Bind("Nameplates", "Scale", 1f, new ConfigDescription("Size of the whole nameplate", new AcceptableValueRange<float>(0.5f, 2f)));
            _text = config.Bind("Nameplates", "HealthText", "None", new ConfigDescription("Text on the bar: None, Percent or Value (current health)", new AcceptableValueList<string>(TextModes)));
            _level = config.Bind("Nameplates", "ShowLevel", true, "Show the creature's level before its name");
            _name = config.Bind("Nameplates", "ShowName", true, "Show the creature's name");
            _friendly = config.Bind("Nameplates", "ShowFriendly", false, "Also show nameplates over friendly players, pets and NPCs");
            _alwaysPlayers = config.Bind("Nameplates", "AlwaysShowFriendlyPlayers", false, "Always show nameplates (with class and level) over other friendly players within range");
            _partyPlates = config.Bind("Nameplates", "PartyNameplates", true, "Always show nameplates (with class and level) over your party and raid members");
            _guildPlates = config.Bind("Nameplates", "GuildNameplates", true, "Always show nameplates (with class and level) over your guild members");
        }

        /// <summary>
        /// With the config not yet bound, the feature counts as on, as long as the UI mode owns it.
        /// </summary>
        public static bool Enabled { get => UiMode.Owns(Feature.Nameplates) && (_enabled == null || _enabled.Value); set { if (_enabled != null) _enabled.Value = value; } }
        public static float Range =>
            // Scope goggles stretch the range.
            Mathf.Clamp(Mathf.Clamp(_range?.Value ?? 40f, 10f, 100f) * Engineering.ScopeFactor, 10f, 150f);
        public static bool OnlyHurt { get => _onlyHurt != null && _onlyHurt.Value; set { if (_onlyHurt != null) _onlyHurt.Value = value; } }
        public static int BarWidth => Mathf.Clamp(_width?.Value ?? 110, 50, 300);
        public static int BarHeight => Mathf.Clamp(_height?.Value ?? 9, 4, 32);
        public static float Scale => Mathf.Clamp(_scale?.Value ?? 1f, 0.5f, 2f);
        public static string HealthText => _text?.Value ?? "None";
        public static bool ShowLevel { get => _level == null || _level.Value; set { if (_level != null) _level.Value = value; } }
        public static bool ShowName { get => _name == null || _name.Value; set { if (_name != null) _name.Value = value; } }
        public static bool ShowFriendly { get => _friendly != null && _friendly.Value; set { if (_friendly != null) _friendly.Value = value; } }
        public static bool AlwaysFriendlyPlayers { get => _alwaysPlayers != null && _alwaysPlayers.Value; set { if (_alwaysPlayers != null) _alwaysPlayers.Value = value; } }
        /// <summary>
        /// Party and guild plates default to on when unbound. The other player options default to
        /// off.
        /// </summary>
        public static bool PartyPlates { get => _partyPlates == null || _partyPlates.Value; set { if (_partyPlates != null) _partyPlates.Value = value; } }
        public static bool GuildPlates { get => _guildPlates == null || _guildPlates.Value; set { if (_guildPlates != null) _guildPlates.Value = value; } }

        // The options window's buttons cycle through presets, like the combat bar's size button.
        static void Step<T>(ConfigEntry<T> entry, T[] values) where T : IComparable<T>
        {
            if (entry == null) return;
            // Finds the first preset larger than the current value, so a value set by hand between
            // presets moves up to the next one. For example, Width 100 goes to 110 and Width 110
            // goes to 140.
            int next = Array.FindIndex(values, v => v.CompareTo(entry.Value) > 0);
            // If nothing is larger, it wraps to the smallest preset. Width 240, or any hand-set
            // value up to 300, comes back round to 70.
            entry.Value = values[next < 0 ? 0 : next];
        }
        public static void CycleWidth() => Step(_width, Widths);
        public static void CycleHeight() => Step(_height, Heights);
        public static void CycleScale() => Step(_scale, Scales);
        public static void CycleText()
        {
            // An unknown mode gives an index of -1, so the next step lands on "None".
            if (_text != null) _text.Value = TextModes[(Array.IndexOf(TextModes, HealthText) + 1) % TextModes.Length];
        }

        public static void Create()
        {
            var canvas = UiKit.Canvas;
            if (canvas == null) return;
            // The pool spent its rows in an old canvas, which the UI rebuild destroyed with it.
            Pool.Clear(); Active.Clear(); _builtFor = null;
            _container = UiKit.Rect("ValheimMMO_Nameplates", canvas, Vector2.zero, Vector2.zero,
                Vector2.zero, Vector2.zero);
            // Our own canvas: the group fades are theirs, and the mod's UI must never fade with them.
            _container.gameObject.AddComponent<Canvas>();
        }

        static Plate NewPlate()
        {
            var p = new Plate();
            p.Root = UiKit.Rect("Plate", _container, Vector2.zero, Vector2.zero, new Vector2(110f, 9f), new Vector2(0.5f, 0f));
            p.Group = p.Root.gameObject.AddComponent<CanvasGroup>();
            p.Group.blocksRaycasts = false;
            p.Group.interactable = false;

            // The vanilla bar's trough, with a gold frame shown around the target.
            p.Frame = UiKit.Img(UiKit.Stretch("Frame", p.Root, -2f), KitSprites.BarTrough, Theme.GoldBright, raycast: true);
            var track = UiKit.Stretch("Trough", p.Root);
            UiKit.Img(track, KitSprites.BarTrough, Color.white, raycast: true);

            var clip = UiKit.Stretch("Clip", track, 1.5f);
            clip.gameObject.AddComponent<RectMask2D>();
            p.FillRect = UiKit.Stretch("Fill", clip);
            p.Fill = UiKit.Img(p.FillRect, KitSprites.BarFill, Theme.Enemy, raycast: true);

            p.Hp = UiKit.Fill(p.Root, "", TextStyle.HudSmall);
            p.Hp.horizontalOverflow = HorizontalWrapMode.Overflow;
            p.Hp.verticalOverflow = VerticalWrapMode.Overflow;
            p.Name = UiKit.Label(p.Root, "", TextStyle.HudSmall, color: null, align: TextAnchor.LowerCenter,
                anchor: new Vector2(0.5f, 1f), pos: new Vector2(0f, 14f), size: new Vector2(320f, 22f));
            p.Name.supportRichText = true;
            p.Name.horizontalOverflow = HorizontalWrapMode.Overflow;
            p.Name.verticalOverflow = VerticalWrapMode.Overflow;

            p.Icons = UiKit.Rect("Icons", p.Root, new Vector2(0.5f, 0f), new Vector2(0f, -3f),
                new Vector2(110f, 16f), new Vector2(0.5f, 1f));
            return p;
        }

        static void Layout(Plate p)
        {
            var size = new Vector2(BarWidth, BarHeight);
            if (p.Root.sizeDelta != size) p.Root.sizeDelta = size;
            p.Icons.sizeDelta = new Vector2(size.x, 16f);
            const int textMax = 18;
            const float textAspect = 0.9f; // glyph height over font size, comfortably clear of under/overshoot
            // Bar height 9 gives 8.1, which rounds to 8 and is raised to 9. Height 22 gives 19.8,
            // which rounds to 20 and is capped at 18.
            int hpSize = Mathf.Clamp(Mathf.RoundToInt(size.y * textAspect), 9, textMax);
            if (p.Hp.fontSize != hpSize) p.Hp.fontSize = hpSize;
        }

        static Camera Cam => GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;

        /// <summary>Friendly players, tamed creatures and quest NPCs are not targets.</summary>
        static bool IsFriend(Player me, Character c)
        {
            if (c is Player other) return Classes.Combat.Friendly(me, other);
            return c.IsTamed() || c.GetComponent<QuestNpc>() != null;
        }

        /// <summary>The creatures around you that earn a plate: alive, in range, and passing the settings.</summary>
        static bool Wanted(Player me, Character c, float rangeSqr, Character target)
        {
            if (c == null || c == me || c.IsDead()) return false;
            // Bosses keep Valheim's own bar.
            if (c.IsBoss()) return false;
            // A ghost from the other side of the Veil is nobody's creature till someone looks: silent.
            if (SpiritLook.HiddenSpirit(c)) return false;
            // Compares squared distances, so no square root is taken per creature.
            if ((c.transform.position - me.transform.position).sqrMagnitude > rangeSqr) return false;
            // Friends never fall through to the combat rule below. They show only by the friendly
            // setting or the player rules.
            if (IsFriend(me, c)) return ShowFriendly || (c is Player cp && WantedPlayer(cp));
            // Hostile players and your target skip the only-in-combat check.
            if (c is Player || c == target || !OnlyHurt) return true;
            // Only in combat: hurt, or alerted.
            var ai = c.GetBaseAI();
            // Anything within 0.1% of full health counts as unhurt.
            return c.GetHealth() < c.GetMaxHealth() * 0.999f || (ai != null && ai.IsAlerted());
        }

        // ---- The class/level badge as the server knows it. ----

        // Your party and guild see your plate even with the plain rule off (PartyPlates, GuildPlates).
        static bool WantedPlayer(Player other) => AlwaysFriendlyPlayers || (PartyPlates && InMyParty(other)) || (GuildPlates && InMyGuild(other));

        // A member matches by the peer that owns the player, or by name.
        static bool InMyParty(Player other)
        {
            if (!PartyManager.InParty) return false;
            // With no valid network view the peer stays 0, and only the name can match.
            long peer = other.GetComponent<ZNetView>() is ZNetView view && view.IsValid()
                ? view.GetZDO().GetOwner() : 0L;
            string name = other.GetPlayerName();
            foreach (var m in PartyManager.Members)
                if (!PartyManager.Self(m) && ((peer != 0L && m.PeerId == peer) || m.Name == name)) return true;
            return false;
        }

        // Matched by name against your guild's roster.
        static bool InMyGuild(Player other)
        {
            var members = Guilds.GuildClient.State?.Members;
            if (members == null) return false;
            string name = other.GetPlayerName();
            for (int i = 0; i < members.Length; i++)
                if (string.Equals(members[i].Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ---- What you publish, so the realm can read it off your copy. ----

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        static void PublishBadge(Player __instance)
        {
            // Only the local player publishes, and only when this client owns its ZDO.
            if (__instance != Player.m_localPlayer) return;
            var view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var progress = ProgressionData.Get(__instance);
            var z = view.GetZDO();
            // Never null, so the first pass always differs from the unset _sentGuild and writes.
            var guild = Guilds.GuildClient.State?.Name ?? ""; // the local state, no net call
            // Written only when they change, not every frame.
            if (progress.Level != _sentLevel || progress.ClassId != _sentClass || guild != _sentGuild
                || z.GetInt(LevelKey) != progress.Level)
            {
                _sentLevel = progress.Level; _sentClass = progress.ClassId; _sentGuild = guild;
                z.Set(LevelKey, progress.Level);
                // A missing class is stored as an empty string. Readers treat empty as no class.
                z.Set(ClassKey, progress.ClassId ?? "");
                z.Set(GuildKey, guild);
            }
        }

        public static void BadgeOf(Player p, out string classId, out int level)
            => BadgeOf(p, out classId, out level, out _);
        public static void BadgeOf(Player p, out string classId, out int level, out string guild)
        {
            // Set before the early return so every path assigns it.
            guild = "";
            if (p == Player.m_localPlayer)
            {
                var progress = ProgressionData.Get(p);
                classId = progress.ClassId;
                level = progress.Level;
                guild = Guilds.GuildClient.State?.Name ?? "";
                return;
            }
            var view = p.GetComponent<ZNetView>();
            // A player with no valid view reads as no class and level 0, which shows no level tag.
            if (view == null || !view.IsValid()) { classId = null; level = 0; return; }
            var z = view.GetZDO();
            level = z.GetInt(LevelKey);
            classId = z.GetString(ClassKey);
            guild = z.GetString(GuildKey);
        }

        // A player's lines: honour title and name in the given colour, the voice tag, level and class,
        // then the guild tag. A non-null shownName leaves the name out.
        public static string PlayerLines(Player pl, string nameColor, int level, ClassDef cls, string guild, string shownName = null)
        {
            var sb = new StringBuilder();
            // Callers pass a non-null shownName when the name is already drawn elsewhere.
            if (ShowName && shownName == null)
            {
                string who = pl.GetPlayerName();
                // The player's honour title rides before the name.
                string title = Honor.Title(PvpClient.RankOfPlayer(who));
                if (title != null) sb.Append("<color=").Append("#e0a060").Append(">")
                    .Append(title).Append("</color> ");
                sb.Append("<color=").Append(nameColor).Append(">").Append(who).Append("</color>");
                // The voice chat tag: who is talking right now.
                var speaking = VoiceChat.SpeakingTag(who);
                if (speaking != null) sb.Append(" <color=").Append(Theme.HexGood).Append(">[").Append(speaking).Append("]</color>");
            }
            var tag = "";
            // Level 0 or below (unknown) shows no level tag.
            if (ShowLevel && level > 0) tag = "<color=" + MobLevels.DifficultyColor(level) + ">L." + level + "</color>";
            if (cls != null) tag += (tag.Length > 0 ? " " : "") + "<color=" + cls.ColorHex + ">" + cls.Name + "</color>";
            // A newline only goes in when something is already written, so the text never starts
            // with a blank row.
            if (tag.Length > 0) sb.Append(sb.Length > 0 ? "\n" : "").Append(tag);
            if (!string.IsNullOrEmpty(guild))
            {
                // The guild tag on its own row, in the guild's colour; bold from rank 5.
                var tagCol = Guilds.GuildClient.ColourOfGuild(guild, out int rank);
                // Rank is whatever ColourOfGuild reports. Rank 5 and above draws the tag in bold.
                bool champion = rank >= 5;
                sb.Append(sb.Length > 0 ? "\n" : "").Append("<color=").Append(tagCol).Append(">")
                    .Append(champion ? "<b>" : "").Append(GuildOpen).Append(guild.Replace(GuildOpen, "").Replace(GuildClose, ""))
                    .Append(GuildClose).Append(champion ? "</b>" : "").Append("</color>");
            }
            return sb.ToString();
        }

        static void Refresh(Player me, Camera cam)
        {
            var target = TargetTracker.Enemy(me);
            float range = Range;
            float rangeSqr = range * range;
            var mine = me.transform.position;
            var camPos = cam.transform.position;
            var forward = cam.transform.forward;

            Candidates.Clear();
            // In front of you only: a creature behind you earns no bar while you face the other way.
            foreach (var c in Character.GetAllCharacters())
                if (Wanted(me, c, rangeSqr, target) && (c == target || Vector3.Dot(forward, c.transform.position - camPos) > 0f))
                    Candidates.Add(c);
            // Nearest first, and the creature under your cross-hair is never left out: a horde camp
            // closer than it would otherwise push it off the list, bar and all.
            Candidates.Sort((a, b) => (a.transform.position - mine).sqrMagnitude.CompareTo((b.transform.position - mine).sqrMagnitude));
            // A target at index 25, for example, is moved into slot 19, so the trim below keeps it
            // as the twentieth plate.
            int t = target != null ? Candidates.IndexOf(target) : -1;
            if (t >= MaxPlates) { Candidates.RemoveAt(t); Candidates.Insert(MaxPlates - 1, target); }
            if (Candidates.Count > MaxPlates) Candidates.RemoveRange(MaxPlates, Candidates.Count - MaxPlates);

            Gone.Clear();
            // Collected first and released after, because Release removes from Active, and
            // removing while enumerating it would throw.
            foreach (var a in Active.Keys)
                if (a == null || !Candidates.Contains(a)) Gone.Add(a);
            foreach (var c in Gone) Release(c);

            foreach (var c in Candidates)
            {
                if (!Active.TryGetValue(c, out var p))
                {
                    // Rows are reused from the pool. A new row is built only when the pool is
                    // empty.
                    p = Pool.Count > 0 ? Pool.Pop() : NewPlate();
                    p.Who = c;
                    p.Root.gameObject.SetActive(true);
                    // Clearing the cached lines forces the first refresh to write the text, even
                    // if it matches what this row showed for its last creature.
                    p.NameLine = p.HpLine = null;
                    // Starts at the current health rather than sweeping in from elsewhere.
                    p.Shown = p.Goal = Mathf.Clamp01(c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth()));
                    p.FillRect.anchorMax = new Vector2(p.Shown, 1f);
                    p.TopOffset = TopOf(c);
                    Active[c] = p;
                }
                Refresh(me, p, c, target, mine);
            }
        }

        static void Release(Character c)
        {
            if (!Active.TryGetValue(c, out var p)) return;
            Active.Remove(c);
            p.Who = null;
            p.Root.gameObject.SetActive(false);
            Pool.Push(p);
        }

        static float TopOf(Character c)
        {
            var col = c.GetCollider();
            // A trigger collider found here is ignored below, and the default height is used
            // instead.
            if (col == null) col = c.GetComponentInChildren<CapsuleCollider>(); // solid collider only
            // Height is measured from the creature's feet. 1.8 m is used when there is no solid
            // collider.
            float height = col != null && !col.isTrigger ? col.bounds.max.y - c.transform.position.y : 1.8f;
            // The bar rides just above the head.
            return Mathf.Clamp(height, 0.6f, 6f) + 0.3f;
        }

        // Only the terrain and what is built: never plants or scenery, never a creature up its eye,
        // so no plate winks out the moment something walks between it and you.
        //
        // A hit within 1.5 m of the head, or on the creature itself, does not count as blocking.
        static int _blockMask = -1;
        static bool Blocked(Character c, float top)
        {
            var cam = Cam;
            if (cam == null) return false;
            // -1 marks the mask as not yet built. It is looked up once, on first use.
            if (_blockMask == -1) _blockMask = LayerMask.GetMask("terrain", "static_solid", "piece");
            var from = cam.transform.position;
            // The ray aims at 85% of the plate's height, a little below the bar itself.
            var to = c.transform.position + Vector3.up * top * 0.85f;
            float gap = Vector3.Distance(from, to);
            // Our own line of sight: ignore vanilla's magnet triggers.
            if (Physics.Linecast(from, to, out var hit, _blockMask, QueryTriggerInteraction.Ignore)
                && hit.distance < gap - 1.5f && hit.collider.GetComponentInParent<Character>() != c)
                return true;
            return false;
        }

        static void Refresh(Player me, Plate p, Character c, Character target, Vector3 mine)
        {
            Layout(p);
            p.IsTarget = c == target;
            // Your target is never hidden by terrain or buildings.
            p.Hidden = !p.IsTarget && Blocked(c, p.TopOffset);
            p.Friendly = IsFriend(me, c);
            p.Distance = Vector3.Distance(c.transform.position, mine);

            float max = Mathf.Max(1f, c.GetMaxHealth());
            // Negative health reads as empty, so the fill fraction stays within 0-1.
            float health = Mathf.Max(0f, c.GetHealth());
            p.Goal = Mathf.Clamp01(health / max);

            // Friends green, players red, creatures by rank; a creature that is neither fighting you,
            // nor your target, nor alerted is drawn greyed.
            Color col;
            MobRank rank = MobRank.Normal;
            p.Mine = false;
            if (p.Friendly) { col = Theme.Good; }
            else if (c is Player) { col = Theme.Enemy; }
            else
            {
                rank = MobLevels.GetRank(c);
                col = rank == MobRank.Champion ? Theme.RankChampion
                    : rank == MobRank.Elite ? Theme.Gold
                    : Theme.Enemy;
                Threat.Standing(c, me.GetZDOID(), out bool onMe, out _);
                p.Mine = onMe;
                var base_ = c.GetBaseAI();
                if (!onMe && !p.IsTarget)
                {
                    if (base_ == null || !base_.IsAlerted())
                        col = Color.Lerp(col, new Color(0.45f, 0.42f, 0.40f), 0.4f);
                }
            }
            if (p.Fill.color != col) p.Fill.color = col;
            if (p.Frame.enabled != p.IsTarget) p.Frame.enabled = p.IsTarget;

            // Players show the class and level they publish; the class only to friends.
            string classId = null;
            p.ClassName = null;
            if (c is Player other)
            {
                BadgeOf(other, out classId, out p.Level, out string guild);
                // -1 also fails the level > 0 checks, so an unknown level shows nothing.
                if (p.Level <= 0) p.Level = -1; // unknown
                var cls = string.IsNullOrEmpty(classId) ? null : ClassRegistry.Get(classId);
                bool friendly = p.Friendly;
                if (friendly && cls != null) p.ClassName = cls.Name;
                // Players get their full text here. The builder below only feeds ClassName for
                // them and never their name line.
                string pl = PlayerLines(other, friendly ? Theme.HexGood : "#ffffff", p.Level, friendly ? cls : null, guild);
                if (pl != p.NameLine) { p.NameLine = pl; p.Name.text = pl; }
            }
            else p.Level = MobLevels.EffectiveLevel(c);

            var sb = new StringBuilder();
            // The level before the name, in its difficulty colour.
            if (ShowLevel && p.Level > 0)
                sb.Append("<color=").Append(MobLevels.DifficultyColor(p.Level)).Append(">").Append(p.Level).Append("</color> ");
            if (ShowName)
            {
                // A player's own name; a creature's localized name.
                string n = c is Player pp ? pp.GetPlayerName() : Localization.instance.Localize(c.m_name);
                string tint = p.Friendly ? Theme.HexGood
                    : rank == MobRank.Champion ? "#ff7340"
                    : rank == MobRank.Elite ? "#e8c070"
                    : "#ffffff";
                // A player's honour title rides before their name.
                string honor = c is Player ? Honor.Title(PvpClient.RankOfPlayer(n)) : null;
                if (honor != null) sb.Append("<color=#e0a060>").Append(honor).Append("</color> ");
                sb.Append("<color=").Append(tint).Append(">").Append(n).Append("</color>");
            }
            if (p.Friendly && c is Player && !string.IsNullOrEmpty(classId))
            {
                var cls = ClassRegistry.Get(classId);
                if (cls != null)
                {
                    p.ClassName = cls.Name;
                    sb.Append(" <color=").Append(cls.ColorHex).Append(">").Append(cls.Name).Append("</color>");
                }
            }
            // Only creatures take their name line from the builder. Players already set theirs
            // above.
            if (!(c is Player) && sb.ToString() != p.NameLine) { p.NameLine = sb.ToString(); p.Name.text = p.NameLine; }

            // The builder is reused for the health text.
            sb.Length = 0;
            switch (HealthText)
            {
                // Rounded up, so a sliver of health reads 1% rather than 0%.
                case "Percent": sb.Append(Mathf.CeilToInt(p.Goal * 100f)).Append('%'); break;
                case "Value": sb.Append(Mathf.CeilToInt(health)); break; // current health
            }
            if (sb.ToString() != p.HpLine) { p.HpLine = sb.ToString(); p.Hp.text = p.HpLine; }
            // The "None" mode leaves the line empty, which hides the text object.
            bool showHp = p.HpLine.Length > 0;
            if (p.Hp.gameObject.activeSelf != showHp) p.Hp.gameObject.SetActive(showHp);

            RefreshDebuffs(p, c);
        }

        static void RefreshDebuffs(Plate p, Character c)
        {
            // Players get no debuff icons. Creatures show at most six.
            var shown = c is Player ? null : AbilityKit.DebuffsOn(c);
            int n = shown == null ? 0 : Mathf.Min(shown.Count, 6);
            // Icons are created as needed and never destroyed. Extra icons are only switched off.
            while (p.DebuffIcons.Count < n)
                p.DebuffIcons.Add(UiKit.Img(UiKit.Rect("Debuff", p.Icons, new Vector2(0f, 1f), Vector2.zero,
                    new Vector2(16f, 16f), new Vector2(0f, 1f)), null, Color.white));
            for (int i = 0; i < p.DebuffIcons.Count; i++)
            {
                var icon = p.DebuffIcons[i];
                bool on = i < n;
                if (icon.gameObject.activeSelf != on) icon.gameObject.SetActive(on);
                if (!on) continue;
                var b = shown[i];
                // The ability's own icon, else the item icon of the debuff.
                var sprite = Icons.Ability(b.Id) ?? UiKit.ItemIcon(b.Info.Icon);
                if (icon.sprite != sprite) icon.sprite = sprite;
                // An 18-point step: a 16-point icon plus a 2-point gap.
                icon.rectTransform.anchoredPosition = new Vector2(i * 18f, 0f);
            }
        }

        public static void Tick()
        {
            if (_container == null) return;
            var me = Player.m_localPlayer;
            var cam = me != null ? Cam : null;
            // Plates hide while the HUD is hidden by the user or the inventory is open.
            bool on = Enabled && me != null && cam != null
                      && Hud.instance != null && !Hud.IsUserHidden() && !InventoryGui.IsVisible();
            if (_container.gameObject.activeSelf != on) _container.gameObject.SetActive(on);
            if (!on)
            {
                // Hidden: give every plate back to the pool.
                if (Active.Count > 0) ReleaseAll();
                return;
            }
            // A change in a setting rebuilds the look next pass instead of waiting out the interval.
            string built = BarWidth + "|" + BarHeight + "|" + HealthText + "|" + ShowLevel + "|" + ShowName + "|" + ShowFriendly + "|" + AlwaysFriendlyPlayers + "|" + PartyPlates + "|" + GuildPlates + "|" + OnlyHurt + "|" + Range;
            // Setting the next refresh to 0 makes the check below pass on this same call.
            if (built != _builtFor) { _builtFor = built; _nextRefresh = 0f; }
            if (Time.unscaledTime >= _nextRefresh)
            {
                // Unscaled time, so a paused or slowed game still refreshes.
                _nextRefresh = Time.unscaledTime + RefreshEvery;
                Refresh(me, cam);
            }
        }

        // Plates are placed just before the UI draws, so each follows this frame's camera.
        static bool _hooked;

        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        [HarmonyPostfix]
        static void GameCamera_LateUpdate()
        {
            // willRenderCanvases is a static event, so the handler is added once only. Adding it
            // again would place every plate twice per frame.
            if (_hooked) return;
            _hooked = true;
            Canvas.willRenderCanvases += BeforeUi;
        }

        /// <summary>
        /// The camera of the root canvas the rows live in: null when it is a screen-space overlay, whose
        /// point is already the screen's.
        /// </summary>
        static Camera UiCamera(RectTransform rt)
        {
            Canvas canvas = rt != null ? rt.GetComponentInParent<Canvas>() : null;
            if (canvas != null) canvas = canvas.rootCanvas;
            // An overlay canvas needs a null camera for the screen-to-local conversion.
            return canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        }

        static void BeforeUi()
        {
            if (_container == null || !_container.gameObject.activeSelf || Active.Count == 0) return;
            var cam = Cam;
            if (cam != null) Place(cam);
        }

        /// <summary>The bars sit over their creatures, are hidden when a creature is behind something, and fade with distance.</summary>
        static void Place(Camera cam)
        {
            var canvas = UiKit.Canvas as RectTransform;
            if (canvas == null) return;
            var uiCam = UiCamera(canvas);
            float range = Range;
            float dt = Time.unscaledDeltaTime;
            Gone.Clear();
            foreach (var pair in Active)
            {
                var p = pair.Value;
                var c = pair.Key;
                // Dead or destroyed creatures are gathered and released after the loop, not during
                // it.
                if (c == null || c.IsDead()) { Gone.Add(c); continue; }

                var point = UiFit.FullScreen(cam, cam.WorldToScreenPoint(c.transform.position + Vector3.up * p.TopOffset));
                // A 40-pixel margin past the screen's edge before a plate is dropped.
                float half = 40f;
                bool offScreen = point.x < -half || point.x > Screen.width + half || point.y < -half || point.y > Screen.height + half;
                p.X = point.x; p.Y = point.y; p.Depth = point.z;
                p.OnScreen = !(point.z < 0.5f || offScreen || (p.Hidden && !p.IsTarget));
                // A z below 0.5 means the point is behind the camera or almost at it, where the
                // projected position is useless.
                if (point.z < 0.5f || offScreen || (p.Hidden && !p.IsTarget))
                {
                    if (p.Group.alpha != 0f) p.Group.alpha = 0f;
                    continue;
                }

                RectTransformUtility.ScreenPointToLocalPointInRectangle(_container, point, uiCam, out var at);
                p.Root.anchoredPosition = at;

                // For example, a creature 20 m away with a 40 m range gives 0.5: scale 0.875 times
                // Scale.
                float near = Mathf.Clamp01(p.Distance / range);
                float targetScale = Scale * (p.IsTarget ? 1.25f : Mathf.Lerp(1f, 0.75f, near));
                // Only written when it changes.
                if (p.Root.localScale.x != targetScale)
                    p.Root.localScale = new Vector3(targetScale, targetScale, 1f);
                // Alpha stays at 1 up to about 41% of the range, then drops to 0.15 at the edge.
                // At half range it is 0.875.
                float alpha = p.IsTarget ? 1f : Mathf.Clamp(Mathf.Lerp(1.6f, 0.15f, near), 0.15f, 1f);

                // A bar that would show half off the screen fades the rest of the way, instead of popping
                // out the moment its centre crosses the edge.
                float halfWidth = 0.5f * p.Root.sizeDelta.x * targetScale;
                // Horizontally, the bar's scaled half width is taken off. Vertically, only the
                // distance of the centre from the edge counts.
                float inset = Mathf.Min(Mathf.Min(point.x - halfWidth, Screen.width - point.x - halfWidth), Mathf.Min(point.y, Screen.height - point.y));
                // The last 60 pixels fade linearly. An inset of 30 halves the alpha.
                if (!p.IsTarget && inset < 60f) alpha *= Mathf.Clamp01(inset / 60f);
                // Your target is exempt from the edge fade.
                if (!p.IsTarget && inset <= 0f) alpha = 0f;

                if (p.Group.alpha != alpha) p.Group.alpha = alpha;

                // Slides toward the current health.
                if (p.Shown != p.Goal)
                {
                    // 2.5 per second, so a full bar drains to empty in 0.4 s.
                    p.Shown = Mathf.MoveTowards(p.Shown, p.Goal, dt * 2.5f);
                    p.FillRect.anchorMax = new Vector2(p.Shown, 1f);
                }
            }
            foreach (var c in Gone) Release(c);
        }

        static void ReleaseAll()
        {
            Gone.Clear();
            Gone.AddRange(Active.Keys);
            foreach (var c in Gone) Release(c);
        }

        /// <summary>What is on screen now, nearest first.</summary>
        public static List<Plate> Shown()
        {
            var all = new List<Plate>();
            foreach (var p in Active.Values)
                if (p.Who != null) all.Add(p);
            all.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            return all;
        }

        // The lines added under Valheim's own name on a player's status panel, tagged so they can be stripped again.
        static readonly Regex Badge = new Regex("\n?<link=\"mmo\">.*?</link>");
        /// <summary>
        /// Seconds. Kept with Time.time, so the linger follows game time.
        /// </summary>
        const float InspectLinger = 2f; // a moment after the last look, so the panel holds over the player
        static Player _inspected;
        static float _inspectedUntil;

        /// <summary>Whether someone is hovered or selected right now (or was a moment ago): their vanilla panel shows their class and level.</summary>
        static bool Inspected(Player other)
        {
            var me = Player.m_localPlayer;
            if (me == null) return false;
            if (TargetTracker.Hovered(me) == other || TargetTracker.Selected == other)
            { _inspected = other; _inspectedUntil = Time.time + InspectLinger; return true; }
            // Holds for InspectLinger seconds after the last hover or select, but only for the
            // last player looked at.
            return _inspected == other && Time.time < _inspectedUntil;
        }

        // The badge in under the vanilla status panel's own name, like the plate gives it.
        static void BadgeVanillaName(object data, Player other)
        {
            if (_huds.Name == null) return;
            var name = _huds.Name.GetValue(data) as TextMeshProUGUI;
            if (name == null) return;
            // The old badge is stripped first, so repeated passes never stack copies.
            string given = Badge.Replace(name.text, "");
            if (!Inspected(other)) { if (name.text != given) name.text = given; return; }
            BadgeOf(other, out string classId, out int level, out string guild);
            var cls = string.IsNullOrEmpty(classId) ? null : ClassRegistry.Get(classId);
            string want = given;
            // An empty shownName leaves the name out, so the null colour is never used.
            string tag = PlayerLines(other, null, level, cls, guild, "");
            foreach (var line in tag.Split('\n'))
                if (line.Length > 0) want += "\n<link=\"mmo\">" + line + "</link>";
            if (name.text != want) name.text = want;
        }

        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        [HarmonyPostfix]
        static void EnemyHud_UpdateHuds(EnemyHud __instance)
        {
            if (!Enabled || _container == null) return;
            if (_huds == null) _huds = new FieldInfoCache();
            // A cleared Dict fails this test, so after a failed lookup the patch returns at once
            // every frame.
            if (!(_huds.Dict is FieldInfo dictField) || !(dictField.GetValue(__instance) is System.Collections.IDictionary dict) || dict.Count == 0) return;
            foreach (var data in dict.Values)
            {
                if (data == null) continue;
                // HudData's fields are looked up once, off the first entry.
                if (_huds.Character == null)
                {
                    var type = data.GetType();
                    _huds.Character = AccessTools.Field(type, "m_character");
                    _huds.Gui = AccessTools.Field(type, "m_gui");
                    _huds.Name = AccessTools.Field(type, "m_name");
                    // Without these fields nothing can be read. Clearing Dict switches the patch
                    // off for the session.
                    if (_huds.Character == null || _huds.Gui == null) { _huds.Dict = null; return; } // the game's HudData changed: stop trying
                }
                // Bosses keep their vanilla bar untouched.
                if (!(_huds.Character.GetValue(data) is Character c) || c == null || c.IsBoss()) continue;
                // A player without a plate of ours keeps the vanilla panel, with the badge under its name.
                if (c is Player pl && !Active.ContainsKey(c)) { BadgeVanillaName(data, pl); continue; }
                if (!(_huds.Gui.GetValue(data) is GameObject gui) || !gui.activeSelf) continue;
                // Every non-boss creature's vanilla bar is hidden, whether or not it has a plate
                // of ours.
                gui.SetActive(false);
            }
        }
    }
}
