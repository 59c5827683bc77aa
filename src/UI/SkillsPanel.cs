/*
 * Shows the local player's skills as one page of the hero window. Tick runs the page: while it is
 * open it rebuilds the content only when a signature string of the selected category and the
 * rounded skill values changes. Build puts a category rail on the left and a scrolling list of
 * skill cards on the right. Row lays out each card from layout constants and a measured
 * description height. _built holds the last signature, and setting it to null forces a rebuild;
 * Open, closing the page and the rail callback all do this. A Harmony prefix sends the inventory's
 * Skills button here.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimMMO.UI
{
    /// <summary>The player's skills, grouped in categories, in a scrolling page of the hero window.</summary>
    public static class SkillsPanel
    {
        /// <summary>
        /// Signature of the content that was last built; null means the next Tick rebuilds.
        /// </summary>
        private static string _built;

        public static bool IsOpen => HeroWindow.Showing(HeroWindow.Page.Skills);

        public static void Open()
        {
            // Clearing the signature makes the first Tick after opening rebuild even if no skill
            // has changed.
            _built = null;
            HeroWindow.Show(HeroWindow.Page.Skills);
        }

        public static void Tick()
        {
            // Reset while closed, so that reopening always builds fresh content.
            if (!IsOpen) { _built = null; return; }
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Runs on every open tick, including ticks that skip the rebuild.
            HeroWindow.Place();
            string signature = Signature(player);
            if (_built == signature) return;
            _built = signature;
            Build(player);
        }

        /// <summary>
        /// The index matters. CategoryOf returns entries by position, and Tip treats positions 0
        /// and 1 as weapon and magic skills, so reordering this array changes which skills go
        /// where.
        /// </summary>
        internal static readonly string[] Categories = { "Weapons", "Magic", "Movement", "Gathering", "Other" };
        private const float FramePadL = 12f;
        private const float FramePadT = 12f;
        private const float FramePadR = 8f;
        private const float FramePadB = 12f;
        /// <summary>
        /// Width reserved for the scrollbar when the card width is computed in Build.
        /// </summary>
        private const float ScrollW = 14f;
        private const float ListPad = 4f;
        private const float Pad = 14f;
        private const float IconS = 44f;
        private const float TextX = 72f;
        private const float TitleY = 13f;
        private const float TitleH = 24f;
        private const float DescY = 39f;
        private const float CardMinH = 68f;
        private const float CardGap = 10f;
        private const float BarW = 170f;
        private const float BarH = 22f;
        private const float ColGap = 12f;
        private const float ColReserve = 18f;
        private const float TagW = 64f;
        private const float TagH = 24f;
        private const TextStyle DescStyle = TextStyle.Small;

        internal static string CategoryOf(Skills.SkillType t)
        {
            // The quarterstaff check comes before the name switch. Any skill type whose name is
            // not listed, including added types, falls to the last category.
            if (ValheimMMO.Loot.QuarterstaffSkill.Is(t)) return Categories[0];
            switch (t.ToString())
            {
                case "Swords": case "Knives": case "Spears": case "Clubs": case "Polearms":
                case "Blocking": case "Axes": case "Bows": case "Unarmed": case "Crossbows":
                    return Categories[0];
                case "FireMagic": case "ElementalMagic": case "BloodMagic": case "FrostMagic":
                    return Categories[1];
                case "Sneak": case "Jump": case "Swim": case "Ride": case "Run":
                    return Categories[2];
                case "Pickaxes": case "Crafting": case "Fishing": case "Cooking": case "Farming":
                case "WoodCutting":
                    return Categories[3];
                default:
                    return Categories[4];
            }
        }

        private static List<Skills.Skill> List(Player p)
        {
            // Drops entries without info and the None and All pseudo types, so the counts, the
            // signature and the cards cover only real skills.
            return p.GetSkills().GetSkillList()
                .Where(s => s.m_info != null && s.m_info.m_skill != Skills.SkillType.None && s.m_info.m_skill != Skills.SkillType.All)
                .ToList();
        }

        private static string NameOf(Skills.Skill s)
        {
            if (ValheimMMO.Loot.QuarterstaffSkill.Is(s.m_info.m_skill)) return "Quarterstaff";
            // The key comes from the lowercased enum name. For example, Swords becomes
            // "$skill_swords".
            return Localization.instance.Localize("$skill_" + s.m_info.m_skill.ToString().ToLower());
        }

        private static string DescOf(Skills.Skill s)
        {
            string key = s.m_info.m_description;
            // Fallback key when the skill info has no description. For example, Swords becomes
            // "$skill_swords_description".
            if (string.IsNullOrEmpty(key)) key = "$skill_" + s.m_info.m_skill.ToString().ToLower() + "_description";
            string text = Localization.instance.Localize(key);
            // Localized text beginning with "[" becomes empty, so the card has no description
            // block and the tooltip leaves that line out.
            return text.StartsWith("[") ? "" : text;
        }

        private static float Fraction(Skills.Skill s)
        {
            // At level 100 or above the bar is shown full whatever the percentage says; otherwise
            // the percentage is clamped to 0..1.
            return s.m_level >= 100f ? 1f : Mathf.Clamp01(s.GetLevelPercentage());
        }

        /// <summary>
        /// Values are truncated to whole numbers. A base level of 23.4 at 47.8% with an effective
        /// level of 28.1 writes "23:47:28,", so changes smaller than one unit do not rebuild the
        /// page.
        /// </summary>
        private static string Signature(Player p)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(HeroWindow.Category(HeroWindow.Page.Skills)).Append('|');
            Skills sk = p.GetSkills();
            foreach (Skills.Skill s in List(p))
                sb.Append((int)s.m_level).Append(':').Append((int)(Fraction(s) * 100f))
                  .Append(':').Append((int)sk.GetSkillLevel(s.m_info.m_skill)).Append(',');
            return sb.ToString();
        }

        private static string Tip(Player p, Skills.Skill s)
        {
            List<string> lines = new List<string>();
            string desc = DescOf(s);
            if (desc.Length > 0) lines.Add(desc);
            Skills sk = p.GetSkills();
            float fromGear = sk.GetSkillLevel(s.m_info.m_skill);
            // Effective level minus base level. The line is added only when the difference is at
            // least 0.05 either way; for example, base 20 and effective 25.5 shows "(+5.5)".
            float bonus = fromGear - s.m_level;
            if (Mathf.Abs(bonus) >= 0.05f)
                lines.Add(string.Format("Level {0:0} with gear, food and effects: {1:0.#}  ({2}{3:0.#})",
                    (int)s.m_level, fromGear, bonus > 0 ? "+" : "", bonus));
            lines.Add(s.m_level >= 100f ? "Maximum level."
                : string.Format("{0:0}% to level {1}", Fraction(s) * 100f, (int)s.m_level + 1));
            string cat = CategoryOf(s.m_info.m_skill);
            // True for the first two categories, Weapons and Magic.
            bool survival = cat == Categories[0] || cat == Categories[1];
            if (ValheimMMO.Progression.LevelSync.GrowthCapped(s.m_info.m_skill))
            {
                float cap = ValheimMMO.Progression.LevelSync.SkillGrowthCap(p);
                float shown = ValheimMMO.Progression.LevelSync.SkillCap * 100f;
                // The note appears only when the base level is more than half a point above the
                // displayed cap.
                if (survival && s.m_level > shown + 0.5f)
                    lines.Add(string.Format("Counts as {0:0} at your level.", shown));
                // Only shown when the growth cap is below 100. At or past the cap the text says
                // growth has stopped; otherwise it names the cap. The per-level figure falls back
                // to 2 when the config entry is null.
                if (cap < 100f)
                    lines.Add(s.m_level >= cap
                        ? string.Format("Grows no further until you level up ({0:0.#} per level).",
                            ValheimMMO.Progression.LevelSync.SkillPerLevelCfg?.Value ?? 2f)
                        : string.Format("Grows up to {0:0} at your level ({1:0.#} per level).",
                            cap,
                            ValheimMMO.Progression.LevelSync.SkillPerLevelCfg?.Value ?? 2f));
                if (survival)
                    lines.Add("Higher skill: harder, steadier hits.");
            }
            // With a factor of 0.05 and level 40 this reads "Dying costs 5% of this level (2)."
            lines.Add(ValheimMMO.World.DeathSystem.Enabled
                ? "Dying does not cost any skill here."
                : string.Format("Dying costs {0:0}% of this level ({1:0.#}).",
                    sk.m_DeathLowerFactor * 100f, s.m_level * sk.m_DeathLowerFactor));
            return string.Join("\n", lines);
        }

        private static void Build(Player p)
        {
            RectTransform page = HeroWindow.NewContent();
            List<Skills.Skill> skills = List(p);
            // Only categories that hold skills get a rail entry. Each entry counts trained skills
            // (level 1 or more) over all skills in that category, such as "3/7".
            List<CategoryRail.Entry> rail = Categories
                .Select(c => new { c, list = skills.Where(s => CategoryOf(s.m_info.m_skill) == c).ToList() })
                .Where(x => x.list.Count > 0)
                .Select(x => new CategoryRail.Entry(x.c, x.c,
                    string.Format("{0}/{1}", x.list.Count(s => s.m_level >= 1f), x.list.Count))).ToList();

            // The callback clears the signature, so the next Tick rebuilds whenever the rail
            // invokes it.
            CategoryRail.Build(page, HeroWindow.ContentHeight, HeroWindow.Page.Skills, rail,
                string.Format("{0}/{1}", skills.Count(s => s.m_level >= 1f), skills.Count),
                () => _built = null);

            // An empty result lists every category under its own header. Otherwise only the named
            // category is listed, without a header.
            string want = CategoryRail.Picked(HeroWindow.Page.Skills, rail, false);
            // The body starts at x 218, to the right of the rail, and takes the rest of the
            // content width.
            float bx = HeroWindow.ContentWidth - 218f;
            RectTransform bodyBox = UiKit.Box("Body", page, 218f, 0f, bx, HeroWindow.ContentHeight);
            RectTransform body = UiKit.Stretch("Frame", bodyBox);
            UiKit.Inset(body);
            RectTransform scroll = UiKit.ScrollView(
                UiKit.Stretch("Area", body, FramePadL, FramePadT, FramePadR, FramePadB), out ScrollRect _);
            // The usable card width is the body width minus the frame paddings, the scrollbar
            // width and 8 more.
            float innerW = bx - FramePadL - FramePadR - ScrollW - 8f;
            Flow flow = new Flow(scroll, 0f, 4f, 4f);

            foreach (CategoryRail.Entry tab in rail)
            {
                if (want.Length > 0 && tab.Key != want) continue;
                List<Skills.Skill> shown = skills.Where(s => CategoryOf(s.m_info.m_skill) == tab.Key)
                    .OrderByDescending(s => s.m_level).ThenBy(s => NameOf(s)).ToList();
                if (want.Length == 0)
                {
                    // Adds a gap before each section header except the first, which starts at the
                    // top.
                    if (flow.Y > 1f) flow.Space(14f);
                    flow.Header(tab.Label, tab.Count);
                    flow.Space(4f);
                }
                foreach (Skills.Skill s in shown) Row(scroll, flow, p, s, innerW);
            }
            if (skills.Count == 0) flow.Note("This character has no skills yet.");
            // The scroll content is as tall as the accumulated flow plus a little bottom padding.
            UiKit.SetScrollHeight(scroll, flow.Y + ListPad);
        }

        /// <summary>The height a describing line needs at a certain width, measured as placed.</summary>
        private static float DescHeight(Transform parent, string desc, float descW)
        {
            // Measures a throwaway text at the given width, reads its preferred height, and
            // destroys it at once so it never stays in the layout. The result is at least 20
            // because the style is Small.
            if (desc.Length == 0) return 0f;
            Text sample = UiKit.MakeText(parent, desc, TextStyle.Small, Theme.TextDim, TextAnchor.UpperLeft);
            sample.horizontalOverflow = HorizontalWrapMode.Wrap;
            sample.verticalOverflow = VerticalWrapMode.Overflow;
            sample.rectTransform.anchorMin = sample.rectTransform.anchorMax = sample.rectTransform.pivot = new Vector2(0f, 1f);
            sample.rectTransform.sizeDelta = new Vector2(descW, 20f);
            float height = Mathf.Ceil(sample.preferredHeight);
            Object.DestroyImmediate(sample.gameObject);
            return Mathf.Max(height, DescStyle == TextStyle.Small ? 20f : 22f);
        }

        private static void LevelTag(RectTransform row, float x, float y, int level, int bonus, bool trained)
        {
            RectTransform tag = UiKit.Box("LevelTag", row, x, y, TagW, TagH);
            // Trained skills get a warm fill and a gold rim; untrained ones get a faint dark fill
            // and a dim rim.
            UiKit.Img(tag, KitSprites.Rounded, trained ? new Color(0.30f, 0.21f, 0.08f, 0.70f) : new Color(0f, 0f, 0f, 0.35f));
            UiKit.Img(UiKit.Stretch("Rim", tag), KitSprites.Outline, trained
                ? new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.6f) : new Color(1f, 1f, 1f, 0.14f));
            string shown = level.ToString();
            // The bonus is appended as a colour rich-text tag, which is why rich text is switched
            // on below.
            if (bonus > 0) shown += " <color=#" + ColorUtility.ToHtmlStringRGB(Theme.Good) + ">+" + bonus + "</color>";
            Text t = UiKit.Fill(tag, shown, TextStyle.SmallBold, trained ? Theme.GoldBright : Theme.TextMuted, TextAnchor.MiddleCenter, 0f);
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.raycastTarget = false;
        }

        private static void Row(RectTransform parent, Flow list, Player p, Skills.Skill s, float width)
        {
            bool trained = s.m_level >= 1f;
            // The right-hand columns take 14+64+12+170+18 = 278. With a width of 600, the text
            // column is 600-72-278 = 250.
            float textW = width - TextX - (Pad + TagW + ColGap + BarW + ColReserve);
            string desc = DescOf(s);
            float descH = DescHeight(parent, desc, textW);
            // A 40-pixel description gives ceil(39+40+13) = 92. With no description the sum is 52,
            // and the 68 minimum applies.
            float h = Mathf.Max(CardMinH, Mathf.Ceil(DescY + descH + TitleY));
            RectTransform row = UiKit.Card(parent, list.Y, h, trained,
                null, list.Left, list.Right);

            // The icon is centred vertically; on a 68-high card it sits at (68-44)/2 = 12.
            RectTransform icon = UiKit.Box("Icon", row, Pad, Mathf.Round((h - IconS) / 2f), IconS, IconS);
            UiKit.Img(icon, KitSprites.Slot, trained ? Color.white : new Color(0.8f, 0.8f, 0.8f, 0.85f));
            UiKit.Img(UiKit.Stretch("Rim", icon, 0f), KitSprites.Outline, trained
                ? new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.95f)
                : new Color(Theme.GoldDim.r, Theme.GoldDim.g, Theme.GoldDim.b, 0.45f));
            if (s.m_info.m_icon != null)
            {
                Image pic = UiKit.Img(UiKit.Stretch("Pic", icon, 5f), s.m_info.m_icon,
                    trained ? Color.white : new Color(1f, 1f, 1f, 0.4f), false);
                pic.raycastTarget = false;
                pic.preserveAspect = true;
            }

            UiKit.OneLine(UiKit.Fill(
                UiKit.Box("Name", row, TextX, TitleY, textW, TitleH), NameOf(s), TextStyle.BodyBold,
                trained ? Theme.Text : Theme.TextMuted, TextAnchor.MiddleLeft), 4);
            if (descH > 0f)
            {
                Text descText = UiKit.Fill(UiKit.Box("Desc", row, TextX, DescY, textW, descH), desc, TextStyle.Small,
                    trained ? Theme.TextDim : new Color(Theme.TextDim.r, Theme.TextDim.g, Theme.TextDim.b, 0.7f),
                    TextAnchor.UpperLeft);
                descText.horizontalOverflow = HorizontalWrapMode.Wrap;
                descText.verticalOverflow = VerticalWrapMode.Overflow;
            }

            float gear = p.GetSkills().GetSkillLevel(s.m_info.m_skill);
            // The bonus counts only when the effective level exceeds the base by at least 0.5, and
            // it is truncated: 3.7 shows +3, while 0.4 or a negative difference shows nothing.
            int bonus = gear - s.m_level >= 0.5f ? (int)(gear - s.m_level) : 0;
            // The tag sits Pad from the right edge. The bar sits ColGap to its left, starting at
            // rightEdge - 12 - 170.
            float rightEdge = width - Pad - TagW;
            LevelTag(row, rightEdge, Mathf.Round((h - TagH) / 2f), (int)s.m_level, bonus, trained);

            float frac = Fraction(s);
            ProgressBar bar = new ProgressBar(row,
                new Vector2(0f, 1f), new Vector2(rightEdge - ColGap - BarW, -Mathf.Round((h - BarH) / 2f)),
                new Vector2(BarW, BarH), Theme.Gold, 15, new Vector2(0f, 1f));
            bar.Snap(frac);
            bar.Set(frac, s.m_level >= 100f ? "max" : string.Format("{0:0}%", frac * 100f));

            HoverTip.Add(row, Tip(p, s));
            // Moves the flow down by the card height plus the gap between cards.
            list.Space(h + CardGap);
        }

        // The Skills button opens this panel in place of the stock Skills page.
        [HarmonyPatch(typeof(InventoryGui), "OnOpenSkills")]
        private static class SkillsButtonPatch
        {
            [HarmonyPrefix]
            private static bool Prefix()
            {
                // Without a local player the stock handler runs. Returning false otherwise skips
                // it.
                if (Player.m_localPlayer == null) return true;
                SkillsPanel.Open();
                return false;
            }
        }
    }
}
