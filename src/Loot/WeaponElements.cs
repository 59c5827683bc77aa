using System;
using BepInEx.Configuration;
using ValheimMMO.Core;
using ValheimMMO.World;
using UnityEngine;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// A small flat elemental bonus for ordinary weapons. An Uncommon to Epic
    /// melee weapon, bow or crossbow may roll one of five elements at a share
    /// (5-8%, by item level) of its own damage, measured without the bonus.
    /// The roll is kept in the item's custom data and added to its damage.
    /// </summary>
    public static class WeaponElements
    {
        /// <summary>
        /// Stored as "element:pct", for example "fire:6.9"; TryParse reads it back and Set writes
        /// it.
        /// </summary>
        public const string KeyElem = "ValheimMMO.Elem";

        /// <summary>Default chance at Uncommon, and the bonus's share of the
        /// item's budget.</summary>
        public const float BudgetShare = 0.15f;

        /// <summary>The bonus, as a percentage of the weapon's own damage.</summary>
        public const float MinPct = 5f;

        /// <summary>
        /// Apply can write up to MaxPct + PctJitter (8.5), which is the cap AddTo, Flat and the
        /// validator use.
        /// </summary>
        public const float MaxPct = 8f;

        /// <summary>Jitter inside the level's share, so two weapons of the
        /// same level do not roll the identical bonus.</summary>
        public const float PctJitter = 0.5f;

        /// <summary>Added to the base chance: Uncommon 15%, Rare 20%, Epic 25%
        /// with the default setting.</summary>
        public const float RareBonusChance = 0.05f;

        public const float EpicBonusChance = 0.1f;

        /// <summary>
        /// Null until Bind runs; BaseChance falls back to BudgetShare meanwhile.
        /// </summary>
        private static ConfigEntry<float> _chance;

        /// <summary>Rolls regardless of chance.</summary>
        public static bool ForceRoll;

        /// <summary>Suppresses rolling while set.</summary>
        public static bool Suppress;

        /// <summary>Pins the element of the next roll when set.</summary>
        public static WandElement? ForceElement;

        /// <summary>Set while Flat reads the weapon's damage without the bonus.</summary>
        [ThreadStatic]
        private static bool _without;

        public static void Bind(ConfigFile config)
        {
            _chance = ServerConfig.Bind(config, "Loot", "WeaponElementChance", BudgetShare,
                "Chance an Uncommon melee weapon, bow or crossbow rolls a small flat elemental damage (Rare +5 points, Epic +10; 0 = never)");
        }

        /// <summary>The configured chance, or the built-in one before binding.</summary>
        public static float BaseChance { get { return _chance?.Value ?? BudgetShare; } }

        /// <summary>The rolling chance for a rarity.</summary>
        public static float Chance(Rarity r)
        {
            // Zero turns rolling off for every rarity, so the Rare and Epic additions cannot bring
            // it back.
            if (BaseChance <= 0f) return 0f;
            // With the default 0.15: Uncommon 0.15, Rare 0.2, Epic 0.25.
            return BaseChance
                + (r == Rarity.Epic ? EpicBonusChance : r == Rarity.Rare ? RareBonusChance : 0f);
        }

        /// <summary>One place decides which items may carry the bonus, so
        /// rolling and the validator cannot disagree.</summary>
        public static bool IsEligible(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || !item.IsWeapon()) return false;
            if (CasterWeapons.IsCasterGear(item) ||
                CasterWeapons.IsCasterWeapon(item.m_dropPrefab != null ? item.m_dropPrefab.name : null)) return false;
            if (CasterWeapons.IsSpellbound(item) ||
                ItemRoles.RoleOf(item) == ItemRole.Caster) return false;
            // Already elemental: no second element on top.
            var d = item.m_shared.m_damages;
            // Any existing elemental damage rules the item out, so the bonus never stacks onto an
            // element.
            if (d.m_fire > 0f || d.m_frost > 0f || d.m_lightning > 0f ||
                d.m_poison > 0f || d.m_spirit > 0f) return false;
            switch (item.m_shared.m_skillType)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Bows:
                case Skills.SkillType.Unarmed:
                case Skills.SkillType.Crossbows:
                    return true;
                default:
                    return false; // blocking, magic, pickaxes and the rest
            }
        }

        /// <summary>The share for an item level: MinPct at the first tier's
        /// level, rising to MaxPct six levels past the last tier's.</summary>
        public static float PctFor(int itemLevel)
        {
            int lo = Zones.ItemLevelForTier(0);
            // InverseLerp clamps, so levels below lo give 5% and levels above hi give 8%; halfway
            // between gives 6.5%.
            int hi = Zones.ItemLevelForTier(LootRoller.TierCount - 1) + 6;
            return Mathf.Lerp(MinPct, MaxPct,
                Mathf.InverseLerp(lo, hi, itemLevel));
        }

        /// <summary>Whether this drop will roll a bonus.</summary>
        public static bool WillRoll(ItemDrop.ItemData item, Rarity rarity)
        {
            // ForceRoll skips only the chance below. Suppress, rarity and eligibility still apply.
            if (Suppress || rarity < Rarity.Uncommon || rarity > Rarity.Epic ||
                !IsEligible(item)) return false;
            return ForceRoll || UnityEngine.Random.value < Chance(rarity);
        }

        /// <summary>Writes the roll, using ForceElement when it is set.</summary>
        public static void Apply(ItemDrop.ItemData item, int itemLevel)
        {
            // The int Range excludes its maximum, so this picks 0 to 4, one per Names entry.
            var e = ForceElement ?? (WandElement)UnityEngine.Random.Range(0, Names.Length);
            // One decimal, rounded rather than truncated.
            float pct = Mathf.Round((PctFor(itemLevel) +
                UnityEngine.Random.Range(-PctJitter, PctJitter)) * 10f) / 10f;
            // Example: a share of 6.5 plus a jitter of 0.37 gives 68.7, which rounds to 69 and is
            // stored as 6.9; results span 4.5 to 8.5.
            Set(item, e, pct);
        }

        public static void Set(ItemDrop.ItemData item, WandElement e, float pct)
        {
            // The invariant "0.#" format always uses a dot and drops a trailing ".0" ("fire:7"),
            // so TryParse can read it back in any locale.
            item.m_customData[KeyElem] = Names[(int)e] + ":"
                + pct.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool TryGet(ItemDrop.ItemData item, out WandElement element, out float pct)
        {
            element = WandElement.Fire;
            pct = 0f;
            // On failure the outs stay Fire and 0, so callers must check the result.
            return item != null && item.m_customData.TryGetValue(KeyElem, out var raw) &&
                TryParse(raw, out element, out pct);
        }

        /// <summary>Reads "element:pct". No clamping: a stored value reads as
        /// it is, and an unreadable one fails.</summary>
        public static bool TryParse(string raw, out WandElement element, out float pct)
        {
            element = WandElement.Fire;
            pct = 0f;
            // A result of 0 or less rejects null, empty, a missing colon and an empty name.
            int colon = string.IsNullOrEmpty(raw) ? 0 : raw.IndexOf(':');
            if (colon <= 0) return false;
            var name = raw.Substring(0, colon);
            // Exact, case-sensitive match against the stored names; only Parse lowercases.
            int e = Array.IndexOf(Names, name);
            if (e < 0) return false;
            // NaN and infinity are refused because they would carry into every damage sum.
            if (!float.TryParse(raw.Substring(colon + 1),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out pct)
                || float.IsNaN(pct) || float.IsInfinity(pct)) return false;
            element = (WandElement)e;
            return true;
        }

        /// <summary>Display name of an element.</summary>
        public static string Label(WandElement e) { return Labels[(int)e]; }

        public static WandElement? Parse(string name)
        {
            // User input is lowercased before lookup; null or an unknown name gives null.
            int i = name == null ? -1 : Array.IndexOf(Names, name.ToLowerInvariant());
            return i >= 0 ? (WandElement)i : null;
        }

        /// <summary>Adds the bonus to the item's damage.</summary>
        public static void AddTo(ItemDrop.ItemData item, ref HitData.DamageTypes d)
        {
            // _without is set only inside Flat, so the bonus stays out of the damage Flat
            // measures.
            if (_without || !TryGet(item, out var e, out var pct) || pct <= 0f) return;
            // Capped at 8.5%, the same cap as Flat().
            float flat = d.GetTotalDamage() * Mathf.Min(pct, 8.5f) / 100f;
            switch (e)
            {
                case WandElement.Fire: d.m_fire += flat; break;
                case WandElement.Frost: d.m_frost += flat; break;
                case WandElement.Lightning: d.m_lightning += flat; break;
                case WandElement.Spirit: d.m_spirit += flat; break;
                case WandElement.Poison: d.m_poison += flat; break;
                default: break;
            }
        }

        /// <summary>What the bonus adds to a strike, measured on the weapon's
        /// damage without the bonus.</summary>
        public static float Flat(ItemDrop.ItemData item)
        {
            if (!TryGet(item, out _, out var pct) || pct <= 0f) return 0f;
            // The finally below always clears the flag. If it stayed set on this thread, every
            // later AddTo there would skip the bonus.
            _without = true;
            try
            {
                var d = item.GetDamage();
                return d.GetTotalDamage() * Mathf.Min(pct, 8.5f) / 100f;
            }
            finally
            {
                _without = false;
            }
        }

        /// <summary>Whole points as shown, at least 1.</summary>
        public static int Shown(float flat) { return Mathf.Max(1, Mathf.RoundToInt(flat)); }

        public static string Tooltip(ItemDrop.ItemData item)
        {
            if (!TryGet(item, out var e, out _)) return null;
            float flat = Flat(item);
            // A stored share of 0 or less, or a weapon with no base damage, shows no line.
            if (flat <= 0f) return null;
            return string.Format("<color={0}>+{1} {2}</color>\n",
                Wands.Of(e).Color, Shown(flat), Label(e));
        }

        /// <summary>The validator's faults for this item's bonus, or null.
        /// A healthy bonus reports its share of the budget in points.</summary>
        public static string Problem(ItemDrop.ItemData item, float budget, out float points)
        {
            points = 0f;
            if (item == null || !item.m_customData.TryGetValue(KeyElem, out var raw)) return null;
            if (!TryParse(raw, out _, out float pct))
                return $"unreadable element '{raw}'";
            // 8.55 lets a one-decimal value at the 8.5 cap pass, while 8.6 fails.
            if (pct <= 0f || pct > 8.55f) return $"element {pct}% (at most {8.5f}%)";
            var rarity = LootRoller.GetRarity(item);
            if (!LootRoller.HasRarity(item) || rarity < Rarity.Uncommon || rarity > Rarity.Epic)
                return $"element on a {rarity} item";
            if (!IsEligible(item)) return "element on an item that can't roll it";
            // Example: a budget of 40 reports 6 points.
            points = budget * BudgetShare;
            return null;
        }

        /// <summary>
        /// An index here is cast to and from WandElement, so this order must match the enum's
        /// values. The strings are what saves hold, so renaming one makes stored bonuses
        /// unreadable.
        /// </summary>
        private static readonly string[] Names = { "fire", "frost", "lightning", "spirit", "poison" };
        private static readonly string[] Labels = { "Fire", "Frost", "Lightning", "Spirit", "Poison" };
    }
}
