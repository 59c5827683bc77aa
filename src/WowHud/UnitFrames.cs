using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Party;
using ValheimMMO.Progression;
using ValheimMMO.Server.Visit;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.WowHud
{
    // The unit frames in the top-left corner: the player's own frame (level, name, health,
    // stamina, the class resource and Thul's stave pips) and, beside it, the target's (level,
    // name, health, its affixes, where you stand on its threat table, and a player's buffs).
    // The other party members have their plates in UI.PartyFrame below.
    public static class UnitFrames
    {
        private sealed class Frame
        {
            public RectTransform Root;
            public Text Name;
            public ProgressBar Health;
            public Text Line1, Line2;
        }

        const float W = 250f, H = 92f, Left = 20f, Top = -20f, Gap = 12f, BarW = 230f;
        const int MaxPips = 5;

        static Frame _player, _target;
        static ProgressBar _stamina, _resource;
        static Image[] _pips;
        static Character _shownTarget;

        /// <summary>The stamina bar's text, e.g. "75 / 100".</summary>
        public static string TestStaminaText { get; private set; } = "";
        /// <summary>The target frame's buff row (player targets).</summary>
        public static string TargetBuffText { get; private set; } = "";
        /// <summary>The target frame's threat line.</summary>
        public static string TargetThreatText { get; private set; } = "";
        /// <summary>The target frame's affix line.</summary>
        public static string TargetAffixText { get; private set; } = "";
        /// <summary>How full the class resource strip is drawn, 0 to 1.</summary>
        public static float EnergyStripFill { get; private set; }
        /// <summary>Stave pips lit under the player frame.</summary>
        public static int StavePipsShown { get; private set; }

        public static void Create()
        {
            var canvas = UiKit.Canvas;
            if (canvas == null) return;
            _shownTarget = null;
            _player = Build(canvas, "ValheimMMO_PlayerFrame", new Vector2(Left, Top), Theme.Health);
            _stamina = new ProgressBar(_player.Root, new Vector2(0, 1), new Vector2(10, -62), new Vector2(BarW, 10), Theme.Stamina, 1, new Vector2(0, 1));
            _resource = new ProgressBar(_player.Root, new Vector2(0, 1), new Vector2(10, -74), new Vector2(BarW, 10), Theme.Mana, 1, new Vector2(0, 1));
            _pips = new Image[MaxPips];
            for (int i = 0; i < MaxPips; i++)
            {
                var pip = UiKit.Rect("Pip" + i, _player.Root, new Vector2(0, 0), new Vector2(10 + i * 16, -10), new Vector2(12, 12), new Vector2(0, 1));
                _pips[i] = UiKit.Img(pip, KitSprites.BarFill, Theme.Renown);
                _pips[i].enabled = false;
            }
            _target = Build(canvas, "ValheimMMO_TargetFrame", new Vector2(Left + W + Gap, Top), Theme.Enemy);
            _player.Root.gameObject.SetActive(false);
            _target.Root.gameObject.SetActive(false);
        }

        static Frame Build(Transform canvas, string name, Vector2 pos, Color health)
        {
            var f = new Frame();
            f.Root = UiKit.Rect(name, canvas, new Vector2(0, 1), pos, new Vector2(W, H), new Vector2(0, 1));
            UiKit.Plate(f.Root, 0.88f);
            f.Name = UiKit.Label(f.Root, "", TextStyle.HudName, Theme.Text, TextAnchor.MiddleLeft,
                new Vector2(0, 1), new Vector2(10, -4), new Vector2(BarW, 22));
            f.Name.horizontalOverflow = HorizontalWrapMode.Overflow;
            f.Health = new ProgressBar(f.Root, new Vector2(0, 1), new Vector2(10, -28), new Vector2(BarW, 22), health, 14, new Vector2(0, 1));
            f.Line1 = UiKit.Label(f.Root, "", TextStyle.HudSmall, Theme.TextDim, TextAnchor.MiddleLeft,
                new Vector2(0, 1), new Vector2(10, -52), new Vector2(BarW, 18));
            f.Line2 = UiKit.Label(f.Root, "", TextStyle.HudSmall, Theme.TextDim, TextAnchor.MiddleLeft,
                new Vector2(0, 1), new Vector2(10, -70), new Vector2(BarW, 18));
            return f;
        }

        public static void Tick()
        {
            if (_player == null || _player.Root == null) return;
            var me = Player.m_localPlayer;
            bool shown = me != null && Hud.instance != null && !Hud.IsUserHidden();
            Show(_player.Root, shown);
            if (!shown)
            {
                Show(_target.Root, false);
                return;
            }
            DrawPlayer(me);
            Character target = TargetTracker.Current(me);
            bool hasTarget = target != null && target != me && !target.IsDead();
            Show(_target.Root, hasTarget);
            if (hasTarget) DrawTarget(target, me);
            else
            {
                _shownTarget = null;
                TargetBuffText = TargetThreatText = TargetAffixText = "";
            }
        }

        static void Show(RectTransform rt, bool on)
        {
            if (rt != null && rt.gameObject.activeSelf != on) rt.gameObject.SetActive(on);
        }

        static void DrawPlayer(Player me)
        {
            var progress = ProgressionData.Get(me);
            string name = me.GetPlayerName();
            string lead = PartyManager.InParty && PartyManager.IsLeader ? "<color=#ffd100>\u2654</color> " : "";
            SetText(_player.Name, lead + "<color=" + MobLevels.DifficultyColor(progress.Level) + ">" + progress.Level + "</color> " + name);
            _player.Health.SetValues(me.GetHealth(), me.GetMaxHealth());
            _stamina.SetValues(me.GetStamina(), me.GetMaxStamina());
            TestStaminaText = Mathf.CeilToInt(me.GetStamina()) + " / " + Mathf.CeilToInt(me.GetMaxStamina());

            ResourceType type = ClassResource.Type;
            bool hasResource = type != ResourceType.None && type != ResourceType.Renown;
            if (_resource.Root.gameObject.activeSelf != hasResource) _resource.Root.gameObject.SetActive(hasResource);
            if (hasResource)
            {
                _resource.SetColor(type == ResourceType.Rage ? Theme.Rage : type == ResourceType.Energy ? Theme.Focus : Theme.Mana);
                float max = Mathf.Max(1f, ClassResource.Max);
                EnergyStripFill = Mathf.Clamp01(ClassResource.Current / max);
                _resource.Set(EnergyStripFill, null);
            }
            else EnergyStripFill = 0f;

            // Thul's staves: one pip per stave on the line.
            int pips = StaveLine.Active ? Mathf.Min(MaxPips, StaveLine.Current.Count) : 0;
            StavePipsShown = pips;
            for (int i = 0; i < _pips.Length; i++)
                if (_pips[i].enabled != i < pips) _pips[i].enabled = i < pips;

            var def = ClassRegistry.Get(progress.ClassId);
            SetText(_player.Line1, def != null ? def.Name : "");
            SetText(_player.Line2, "");
        }

        static void DrawTarget(Character target, Player me)
        {
            if (target != _shownTarget)
            {
                _shownTarget = target;
                _target.Health.Snap(target.GetMaxHealth() > 0f ? target.GetHealth() / target.GetMaxHealth() : 0f);
            }
            int level;
            string name = target.GetHoverName();
            if (target is Player other)
            {
                Nameplates.BadgeOf(other, out _, out level);
                _target.Health.SetColor(TargetTracker.IsFriendly(me, other) ? Theme.Health : Theme.Enemy);
            }
            else
            {
                level = MobLevels.EffectiveLevel(target);
                _target.Health.SetColor(Theme.Enemy);
            }
            MobRank rank = target is Player ? MobRank.Normal : MobLevels.GetRank(target);
            string rankTag = rank == MobRank.Champion ? " <color=#ff7340>Champion</color>" : rank == MobRank.Elite ? " <color=#ffd100>Elite</color>" : "";
            string levelTag = level > 0 ? "<color=" + MobLevels.DifficultyColor(level) + ">" + level + "</color> " : "";
            SetText(_target.Name, levelTag + name + rankTag);
            _target.Health.SetValues(target.GetHealth(), target.GetMaxHealth());

            TargetAffixText = string.Join(", ", Affixes.Of(target).Select(a => "<color=" + a.color + ">" + a.name + "</color>").ToArray());
            TargetThreatText = Threat.FrameLine(target, me);
            TargetBuffText = target is Player p
                ? string.Join("  ", BuffDisplay.Of(p).Select(b => b.Info.Name + " " + BuffDisplay.Left(b.Left)).ToArray())
                : "";
            SetText(_target.Line1, TargetAffixText.Length > 0 ? TargetAffixText : TargetBuffText);
            SetText(_target.Line2, TargetThreatText);
        }

        static void SetText(Text t, string s)
        {
            if (t != null && t.text != s) t.text = s;
        }

        /// <summary>What the player's own frame is carrying (the test rig compares it with the party plates).</summary>
        public static object PlayerMarks()
        {
            var me = Player.m_localPlayer;
            if (me == null || _player == null || _player.Root == null) return null;
            var progress = ProgressionData.Get(me);
            return new
            {
                shown = _player.Root.gameObject.activeSelf,
                name = me.GetPlayerName(),
                level = progress.Level,
                cls = ClassRegistry.Get(progress.ClassId)?.Name,
                leader = VisitClient.CrossPartyActive ? VisitClient.ILead : PartyManager.InParty && PartyManager.IsLeader,
                health = _player.Health.Text,
                stamina = TestStaminaText
            };
        }
    }
}
