using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.Classes
{
    /// <summary>
    /// What your own buffs look like to everyone else. The crossbow buffs and the warlord's shouts
    /// are timers that exist once, on the character who runs them, so without this another player
    /// can never tell what you are standing behind. The sustained ones were already visible as the
    /// attached aura, the charms as a gilded mark; this covers everything that applies for a few
    /// seconds.
    ///
    /// The owner keeps a short-lived list open: the buff's name, what it does, and when it ends.
    /// Sent as a list rather than one ZDO key per buff, because the keys are never removed from a
    /// ZDO and would pile up as garbage for every buff anyone has ever used.
    /// </summary>
    public static class BuffDisplay
    {
        /// <summary>
        /// Each entry is written as "id:until:strength:rank;". Here until is the network-clock
        /// second the buff ends, so every reader can count down against its own ZNet clock.
        /// </summary>
        public const string ZdoKey = "vmmo_buffs";
        /// <summary>
        /// Caps how many entries a reader keeps. The cap is reached in the owner's publish order,
        /// before any sorting.
        /// </summary>
        private const int MaxShown = 12;

        // Understood on every client; a buff nobody recognises is simply not shown.
        public static readonly Dictionary<string, Info> All = new Dictionary<string, Info>
        {
            ["nornsblessing"]  = new Info { Name = "Norn's Blessing", Text = "+8 Intellect, +8 Stamina", Icon = "Feathers" },
            ["runeofmight"]    = new Info { Name = "Rune of Might",   Text = "+12 Strength, +8 Stamina", Icon = "MaceIron" },
            ["warding"]        = new Info { Name = "Warding Rune",    Text = "+10 Armor", Icon = "ArmorBronzeChest" },
            ["battlecry"]      = new Info { Name = "Battle Cry",      Text = "+25% damage", Icon = "TrophyEikthyr" },
            ["huntersfocus"]   = new Info { Name = "Hunter's Focus",  Text = "+40% bow damage", Icon = "BowFineWood" },
            ["evasion"]        = new Info { Name = "Evasion",         Text = "50% less damage taken", Icon = "CapeDeerHide" },
            ["standfirm"]      = new Info { Name = "Stand Firm",      Text = "40% less damage taken", Icon = "ShieldBronzeBuckler" },
            ["bifrost"]        = new Info { Name = "Bifrost Shield",  Text = "Immune to damage, 50% less damage dealt", Icon = "Crystal" },
            ["runearmor"]      = new Info { Name = "Rune Armor",      Text = "30% less damage taken", Icon = "ShieldBronzeBuckler" },
            ["berserkerrage"]  = new Info { Name = "Berserker Rage",  Text = "+25% damage, +20% Haste, +10% damage taken", Icon = "TrophyBjorn" },
            ["avatar"]         = new Info { Name = "Avatar of Tyr",   Text = "+30% damage, 20% less damage taken", Icon = "TrophyDragonQueen" },
            ["laststand"]      = new Info { Name = "Last Stand",      Text = "25% less damage taken", Icon = "MeadHealthMedium" },
            ["ascendance"]     = new Info { Name = "Ascendance",      Text = "Half Mana costs, +20% healing", Icon = "TrophyModer" },
            ["guardianspirit"] = new Info { Name = "Guardian Spirit", Text = "Saves you from death once", Icon = "TrophyGhost" },
            ["galdrfocus"]     = new Info { Name = "Galdr Focus",     Text = "+12 Intellect", Icon = "Feathers" },
            ["arcaneward"]     = new Info { Name = "Arcane Ward",     Text = "Immune to damage", Icon = "Crystal" },
            ["rallyingcry"]    = new Info { Name = "Rallying Cry",    Text = "+10% damage", Icon = "TrophyEikthyr" },
        };

        public sealed class Info
        {
            public string Name;
            public string Text;
            public string Icon;
        }

        /// <summary>
        /// These hold the last strings written. Null forces the next tick to write even when the
        /// value is unchanged, as after the local player was missing.
        /// </summary>
        private static string _published;
        private static float _next;

        // Remaining damage one's Warding Barrier will still soak. Carried separately from the buff
        // list because a buff's duration ticks down with time while the barrier ticks down with
        // hits, and one wearing off is not the other.
        public const string AbsorbKey = "vmmo_absorb";
        private static string _publishedAbsorb;

        public static void Tick()
        {
            Player me = Player.m_localPlayer;
            if (me == null || ZNet.instance == null) { _published = null; _publishedAbsorb = null; return; }
            // Publishing is throttled to once per second of game time.
            if (Time.time < _next) return;
            _next = Time.time + 1.0f;

            ZNetView view = me.GetComponent<ZNetView>();
            // Only the owner of the player's ZDO publishes.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            // Sent whenever it changes rather than tied to the buff refresh, because the barrier
            // runs on its own clock and has to read as gone when it is gone.
            string absorb = AllyBuffs.Enabled ? EncodeAbsorb(ZNet.instance.GetTimeSeconds()) : "";
            if (absorb != _publishedAbsorb)
            {
                _publishedAbsorb = absorb;
                view.GetZDO().Set(AbsorbKey, absorb);
            }

            // Network time rather than Time.time, because the deadline is read on other machines.
            string encoded = Encode(ZNet.instance.GetTimeSeconds());
            if (encoded == _published) return;
            _published = encoded;
            view.GetZDO().Set(ZdoKey, encoded);
        }

        /// <summary>
        /// The format is "amount:until", with the deadline fifteen seconds past the write, so a
        /// value that stops being rewritten reads as zero on its own. For example, 23 points left
        /// at clock 1000.4 gives "25:1015".
        /// </summary>
        private static string EncodeAbsorb(double clock)
        {
            float left = Combat.AbsorbLeft;
            // Under one point counts as no barrier and publishes an empty string.
            if (left < 1f) return "";
            // Rounded to the same granularity as the barrier itself so the shield's number does not
            // rewrite a ZDO and force a network sync on every single hit it takes -- five points
            // means a heavily shielded tank syncs once or twice, not once per point.
            return Mathf.CeilToInt(left / 5f) * 5 + ":" + ((long)System.Math.Round(clock + 15d)).ToString();
        }

        /// <summary>
        /// Returns zero when the key is missing or malformed, or when its deadline has passed.
        /// </summary>
        public static float AbsorbOf(Player other)
        {
            ZNetView view = other != null ? other.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || ZNet.instance == null) return 0f;
            string[] parts = view.GetZDO().GetString(AbsorbKey, "").Split(':');
            if (parts.Length < 2) return 0f;
            if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float left)) return 0f;
            if (!long.TryParse(parts[1], out long until)) return 0f;
            return (until - ZNet.instance.GetTimeSeconds()) > 0 ? left : 0f;
        }

        /// <summary>
        /// Buffs.All still holds expired entries and ids this file does not know, so both are
        /// filtered out here. Until is rounded to whole seconds: clock 500.2 with 29.6 left gives
        /// 530. A strength of 1.25 prints "1.25" and 1 prints "1".
        /// </summary>
        private static string Encode(double clock)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, float> kv in Buffs.All)
            {
                if (!All.ContainsKey(kv.Key) || !Buffs.IsActive(kv.Key)) continue;
                long until = (long)System.Math.Round(clock + Buffs.Remaining(kv.Key));
                sb.Append(kv.Key).Append(':').Append(until)
                  .Append(':').Append(Buffs.StrengthOf(kv.Key).ToString("0.##", CultureInfo.InvariantCulture))
                  .Append(':').Append(Buffs.RankOf(kv.Key)).Append(';');
            }
            return sb.ToString();
        }

        public struct Shown
        {
            public string Id;
            public float Left;
            public float Strength;
            public int Rank;
            public Info Info;
        }

        /// <summary>The buffs another player currently has, longest-lived first.</summary>
        public static List<Shown> Of(Player other)
        {
            // Never null; an empty list means there is nothing to show.
            List<Shown> result = new List<Shown>();
            ZNetView view = other != null ? other.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || ZNet.instance == null) return result;

            string text = view.GetZDO().GetString(ZdoKey, "");
            if (text.Length == 0) return result;

            double clock = ZNet.instance.GetTimeSeconds();
            foreach (string part in text.Split(';'))
            {
                string[] fields = part.Split(':');
                // This also skips the empty piece after the trailing ';'.
                if (fields.Length < 3) continue;
                if (!All.TryGetValue(fields[0], out Info info)) continue;
                if (!long.TryParse(fields[1], out long until)) continue;
                if (!float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float strength)) continue;
                float left = (float)(until - clock);
                // Entries past their deadline stay in the ZDO until the owner next publishes, so
                // they are dropped here.
                if (left <= 0f) continue;
                // The rank field is optional; an entry with three fields reads as rank 1.
                int rank = fields.Length >= 4 && int.TryParse(fields[3], out int r) ? r : 1;
                result.Add(new Shown { Id = fields[0], Left = left, Strength = strength, Rank = rank, Info = info });
                if (result.Count >= MaxShown) break;
            }

            // Sorted descending by time left.
            result.Sort((a, b) => b.Left.CompareTo(a.Left));
            return result;
        }

        public static string Tooltip(Shown s)
        {
            // Strength is shown only when above normal, so 1.25 shows "125% strength". Rank is
            // shown only above 1.
            string pct = s.Strength > 1.001f ? $"  ({Mathf.RoundToInt(s.Strength * 100f)}% strength)" : "";
            string rank = s.Rank > 1 ? $"  {Auras.RankText(s.Rank)}" : "";
            return $"<b>{s.Info.Name}</b>{rank}{pct}\n{s.Info.Text}\n{Left(s.Left)} left";
        }

        public static string Left(float seconds)
        {
            // Both units round up: 61 seconds shows "2m" and 59.2 shows "60s".
            return seconds >= 60f ? $"{Mathf.CeilToInt(seconds / 60f)}m" : $"{Mathf.CeilToInt(seconds)}s";
        }
    }
}
