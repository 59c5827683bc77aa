using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Mounts
{
    /// <summary>
    /// Static catalog shared by the whole process. ApplyPrices rewrites Price and Level on these
    /// list entries in place, so every reader sees the current values.
    /// </summary>
    public static class MountCatalog
    {
        public const float BaseRunSpeed = 7f;          // every mount's default stat
        public const string RidingTeacher = "arnbjorn";// the NPC who only teaches riding
        public const string TeachCamp = "plains";
        /// <summary>
        /// Measured with DistanceXZ, so height is ignored and only the horizontal distance to the
        /// camp center counts.
        /// </summary>
        public const float TeachRadius = 80f;          // from the camp center
        public const string TeacherHint = "Riding is taught only by Arnbjorn at Fuling Front, on the Plains.";

        // near the trainer: within the teaching radius of the riding camp
        public static bool AtTeacher(Vector3 at)
        {
            // If the camp is not registered, no position counts as at the teacher, so every
            // position-bearing learn request is refused.
            var camp = World.Camps.Get(TeachCamp);
            return camp != null && Utils.DistanceXZ(camp.Position, at) <= TeachRadius;
        }

        // riding TIERS (multiplicative speed). Levels gate each one behind play,
        // not just gold, so the top tier is real progress.
        public static readonly List<RidingTier> Tiers = new List<RidingTier>
        {
            new RidingTier { Tier = 1, Name = "Apprentice Riding", Level = 40, Price = 450000,  SpeedBonus = 0.6f }, // +60% over base
            new RidingTier { Tier = 2, Name = "Journeyman Riding", Level = 60, Price = 3000000, SpeedBonus = 1.0f }, // +100% (double)
        };

        // the mounts themselves; Hue, Saturation and Value tint the prefab's own colours
        public static readonly List<MountDef> All = new List<MountDef>
        {
            new MountDef { Id="lox", Name="Plains Lox", Prefab="Lox", MinTier=1, Price=20000, Icon="SaddleLox",
                           Description="A shaggy Plains lox under a hide saddle. Slow to anger, slow to tire, and in no "
                                     + "hurry about either." },
            new MountDef { Id="asksvin", Name="Ashlands Asksvin", Prefab="Asksvin", MinTier=1, Price=50000, Icon="SaddleAsksvin",
                           Description="A lean Ashlands runner, bred by the Charred and stolen back. Light on its feet." },
            new MountDef { Id="frost_lox", Name="Frostmane Lox", Prefab="Lox", MinTier=2, Price=150000, Icon="SaddleLox",
                           Hue = 0.42f, Saturation = -0.35f, Value = 0.12f,
                           Description="A pale, ice-blue lox from the high passes. Journeyman riders only." },
            new MountDef { Id="ember_asksvin", Name="Emberback Asksvin", Prefab="Asksvin", MinTier=2, Price=250000, Icon="SaddleAsksvin",
                           Hue = -0.08f, Saturation = 0.35f, Value = -0.1f,
                           Description="An asksvin with scales the color of cooling lava. Only a journeyman rider can keep "
                                     + "its pace." },
            // a Saga reward, never for sale (BuyProblem refuses a Reward). It
            // exists as an entry so that summoning reads ownership from the
            // account's mounts list like any other mount.
            new MountDef { Id="saga_lox", Name="Saga Lox", Prefab="Lox", MinTier=1, Price=0, Icon="SaddleLox",
                           Reward=true, Hue = 0.12f, Saturation = 0.3f, Value = 0.2f,
                           Description="A golden-coated lox, the realm's thanks for a long Saga. Not for sale; ridden like "
                                     + "any mount." },
        };

        /// <summary>
        /// Returns null for any number not in the table, for example 0 or 3.
        /// </summary>
        public static RidingTier Tier(int tier) => Tiers.FirstOrDefault(t => t.Tier == tier);

        /// <summary>
        /// Keyed by the entry object itself, so each tier and mount keeps its first-seen price for
        /// the life of the process.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<object, long> OldPrice = new System.Collections.Generic.Dictionary<object, long>();
        static readonly System.Collections.Generic.Dictionary<object, long> OldLevel = new System.Collections.Generic.Dictionary<object, long>();
        public static void ApplyPrices()
        {
            // remember the original values, so turning the lever back off gives
            // the code's table back
            bool on = Currency.EconomyLevers.MountPrices;
            foreach (var tr in Tiers)
            {
                // The original is captured before the first overwrite, so a later call never
                // records an overridden price as the original.
                if (!OldPrice.ContainsKey(tr)) OldPrice[tr] = tr.Price;
                // Tier 1 reads index 0 of the lever arrays. A tier beyond an array's length keeps
                // its original price.
                int i = tr.Tier - 1;
                tr.Price = on && i < Currency.EconomyLevers.RidingPrice.Length ? Currency.EconomyLevers.RidingPrice[i] : OldPrice[tr];
                // OldLevel keeps the original Level, so it reverts along with Price.
                if (!OldLevel.ContainsKey(tr)) OldLevel[tr] = tr.Level;
                tr.Level = on && i < Currency.EconomyLevers.RidingLevel.Length ? Currency.EconomyLevers.RidingLevel[i] : (int)OldLevel[tr];
            }
            foreach (var m in All)
            {
                if (m.Reward) continue; // never for sale: the price stays at its code value
                if (!OldPrice.ContainsKey(m)) OldPrice[m] = m.Price;
                // A mount id missing from the lever map keeps its original price even while the
                // lever is on.
                m.Price = on && Currency.EconomyLevers.MountPrice.TryGetValue(m.Id, out var p) ? p : OldPrice[m];
            }
        }

        /// <summary>
        /// Case-insensitive id match. A null id matches no entry.
        /// </summary>
        public static MountDef Get(string id) => All.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));

        // By id first, then by name: exact beats a bare substring.
        public static MountDef Find(string what)
        {
            // An empty string would otherwise match the first name by substring, because
            // IndexOf("") is 0.
            if (string.IsNullOrEmpty(what)) return null;
            // The substring step returns the first match in list order. For example, "ember" finds
            // the Emberback Asksvin.
            return Get(what) ?? All.FirstOrDefault(m => m.Name.Equals(what, StringComparison.OrdinalIgnoreCase))
                             ?? All.FirstOrDefault(m => m.Name.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Tier 1 gives 7 * 1.6 = 11.2 m/s and tier 2 gives 7 * 2 = 14 m/s. Tier 0 or an unknown
        /// tier gives 0.
        /// </summary>
        public static float Speed(int tier) { var tr = Tier(tier); return tr == null ? 0f : BaseRunSpeed * (1f + tr.SpeedBonus); }

        // Buyable only where the prefab actually carries a RIDEABLE setup: a
        // saddle, its attach point, and a MonsterAI. Tameable alone is not
        // enough: the mod must never sell something that cannot be ridden.
        public static bool Available(MountDef def)
        {
            // A null def is never available. With no ZNetScene there are no prefabs to check, so
            // every non-null def, including the Reward, counts as available.
            if (def == null || ZNetScene.instance == null) return def != null && ZNetScene.instance == null;
            var prefab = ZNetScene.instance.GetPrefab(def.Prefab);
            var tame = prefab != null ? prefab.GetComponent<Tameable>() : null;
            return tame != null && tame.m_saddle != null && tame.m_saddle.m_attachPoint != null && prefab.GetComponent<MonsterAI>() != null;
        }
        public static IEnumerable<MountDef> Available() => All.Where(Available);

        // the mount's own icon, else the prefab's trophy, else a saddle
        public static Sprite Icon(MountDef def)
        {
            if (def == null) return null;
            // The def's own icon comes first. The trophy and saddle below are fallbacks.
            var i = UI.UiKit.ItemIcon(def.Icon);
            if (i != null) return i;
            i = UI.UiKit.ItemIcon("Trophy" + def.Prefab);        // it has a trophy to borrow
            return i ?? UI.UiKit.ItemIcon("SaddleLox");          // a named saddle is honest art for "a mount"
        }

        // the net variables are flat strings, comma-joined, with unknown ids dropped
        public static string Split(IEnumerable<string> ids) => string.Join(",", ids.Where(i => Get(i) != null).Distinct().ToArray());
        /// <summary>
        /// A null string gives an empty list and empty segments are skipped. Repeated ids are kept
        /// as they are.
        /// </summary>
        public static List<string> Split(string csv) => (csv ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Where(i => Get(i) != null).ToList();
    }
}
