/*
 * Loads the camp reputation rules from factions.json into static state and answers questions about
 * them: the point floors of the eight standings, what quests and kills are worth, quartermaster
 * discounts, ware and recipe gates, and rivalries. The data getters Data, Floors and Factions, and
 * DiscountPct, call Load(null) on first use, so no explicit load is needed. A later Load replaces
 * the data, floors, discounts and factions together. Point totals go through StandingOf to become
 * a Standing, and configured amounts go through Scaled so that GainScale applies to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Quests;
using UnityEngine;

namespace ValheimMMO.Progression
{
    /// <summary>
    /// Camp reputation: eight standings per camp (factions.json),
    /// earned by quests and kills, spent at gates.
    /// </summary>
    public static class Reputation
    {
        /// <summary>
        /// Cloak item prefabs are named with this prefix followed by the camp id, as CloakPrefab
        /// builds them.
        /// </summary>
        public const string CloakPrefix = "MMO_RepCloak_";

        // The eight standings, worst to best
        public enum Standing
        {
            /// <summary>
            /// The order is the rank. Code compares standings with &lt; and &gt;= and casts them to
            /// and from indexes 0 to 7 into the floor and discount arrays, so there must stay eight
            /// members in this order.
            /// </summary>
            Hated, Hostile, Unfriendly, Neutral, Friendly, Honored, Revered, Exalted,
        }

        /// <summary>
        /// A camp as Load builds it from a FactionRow, with the colour and cloak defaults already
        /// filled in and the rivals filtered.
        /// </summary>
        public sealed class Faction
        {
            public string Id;
            public string Name;
            public string Color;
            public string CloakBase;
            public string CloakOf;
            public int Tier;
            public List<Rival> Rivals = new List<Rival>();

            /// <summary>
            /// A null cloakOf falls back to the camp name, so CloakName then reads "Cloak of " plus
            /// the Name.
            /// </summary>
            public Faction(string id, string name, string color, string cloak, int tier, string cloakOf = null)
            { Id = id; Name = name; Color = color; CloakBase = cloak; Tier = tier; CloakOf = cloakOf ?? name; }
        }

        public sealed class Rival
        {
            public string Id;
            /// <summary>
            /// The share this rival takes. Load drops rivals that have no Id or a Pct of zero or
            /// less.
            /// </summary>
            public int Pct;
        }

        // A standing stone: who gates what
        public sealed class Gate
        {
            public string Faction;  // camp id
            public string Min;      // standing name
            public string Prefab;
            public int Count = 1;
            public string Label;    // display name override
            public int Price;
            public string Note;
            public int MinLevel = 1;

            /// <summary>
            /// A missing or misspelled Min reads as Revered, not as the lowest standing.
            /// </summary>
            [JsonIgnore]
            public Standing MinStanding { get { return ParseStanding(Min, Standing.Revered); } }
        }

        // A standing out of the file, or the one the caller had to hand
        public static Standing ParseStanding(string s, Standing fallback)
        {
            Standing v;
            // The parse ignores case, so "exalted" and "Exalted" both match.
            return Enum.TryParse(s, true, out v) ? v : fallback;
        }

        /// <summary>
        /// Never null, because an absent gates list reads as empty; reading it may trigger Load
        /// through Data.
        /// </summary>
        public static IEnumerable<Gate> Gates { get { return Data.Gates ?? new List<Gate>(); } }

        // A crafting recipe some camp watches its limit over
        public sealed class RecipeGate
        {
            public string Id;        // the recipe's id
            public string Faction;
            public string Min;       // standing name

            [JsonIgnore]
            public Standing MinStanding { get { return ParseStanding(Min, Standing.Revered); } }

            // Whether the player's standings allow the recipe
            public static bool Allowed(string recipeId, Player p)
            {
                // A null player passes a null name on to ReputationServer.StandingOf.
                return RecipeAllowed(recipeId, f => Server.ReputationServer.StandingOf(p != null ? p.GetPlayerName() : null, f));
            }
        }

        public static IEnumerable<RecipeGate> Recipes { get { return Data.Recipes ?? new List<RecipeGate>(); } }

        // Whether this recipe is yours to cook
        public static bool RecipeAllowed(string recipeId, Func<string, Standing> standingWith)
        {
            // Only the first gate with this Id counts. A recipe with no gate is always allowed,
            // and standingWith is then never called.
            RecipeGate g = Recipes.FirstOrDefault(r => r.Id == recipeId);
            return g == null || standingWith(g.Faction) >= g.MinStanding;
        }

        // The camps a faction feuds with, and by what share; none while rivals are off
        public static IEnumerable<KeyValuePair<Faction, int>> RivalsOf(string faction)
        {
            Faction f = Get(faction);
            // Yields nothing for an unknown camp, or while RivalsEnabled is false.
            if (f == null || !Data.RivalsEnabled) yield break;
            foreach (Rival r in f.Rivals)
            {
                Faction other = Get(r.Id);
                // Rival ids that name no camp, or that name this camp itself, are skipped.
                if (other != null && other != f) yield return new KeyValuePair<Faction, int>(other, r.Pct);
            }
        }

        // ---- the data ----
        private sealed class TierRow { public string Name; public int Floor; }
        /// <summary>
        /// Base amounts before Scaled is applied. With the default GainScale of 2, a plain quest
        /// gives 300 and a plain kill gives 20.
        /// </summary>
        private sealed class ValueRow
        {
            public int Quest = 150;
            public int BigQuest = 250;   // 0.45 or more of a level is big
            public int Trip = 75;        // a quest with an exploring leg
            public int Kill = 10;
            public int Elite = 25;
            public int Champion = 40;
            public int Leader = 100;
            public int GuardKillLoss = 500;
        }
        private sealed class FactionRow
        {
            public string Id;
            public string Name;
            public string Color;
            public string CloakBase;
            public string CloakOf;
            public int Tier;
            public List<Rival> Rivals = new List<Rival>();
        }
        /// <summary>
        /// The shape of factions.json. The field initializers supply the values for any keys the
        /// file leaves out, and Parse matches the keys by their camel-case names.
        /// </summary>
        private sealed class FileRow
        {
            public int Min = -42000;
            public int Max = 21000;
            public List<TierRow> Tiers = new List<TierRow>();
            public float GainScale = 2f;
            public int RivalFloor;
            public bool RivalsEnabled;       // off: the camps do not feud
            public ValueRow Values = new ValueRow();             // what things are worth
            /// <summary>
            /// Keyed by standing name; Load turns this into a per-standing array.
            /// </summary>
            public Dictionary<string, int> DiscountPct = new Dictionary<string, int>();
            /// <summary>
            /// Read through RefuseAt, where an unknown name means Hostile.
            /// </summary>
            public string RefuseAt = "Hostile";
            public List<FactionRow> Factions = new List<FactionRow>();
            public List<Gate> Gates = new List<Gate>();
            public List<RecipeGate> Recipes = new List<RecipeGate>();
        }
        // The old point scale mapped onto the current floors, band by band
        public static int MigrateOld(int old)
        {
            // Each old band [oldF[i], oldF[i+1]) maps linearly onto [newF[i], newF[i+1]). For
            // example, with the default floors an old total of 500 lies halfway from 0 to 1000, so
            // it becomes 0 + 0.5 * 5000 = 2500.
            int[] oldF = { -9000, -4500, -1500, 0, 1000, 3000, 6000, 10000, 10999 };
            int[] newF = { Floors[0], Floors[1], Floors[2], Floors[3], Floors[4], Floors[5], Floors[6], Floors[7], Max };
            // A total at or below the old bottom floor lands on Min, and one at or above the old
            // top lands on Max.
            if (old <= oldF[0]) return Min;
            if (old >= oldF[8]) return Max;
            for (int i = 0; i < 8; i++)
                if (old < oldF[i + 1])
                    return newF[i] + Mathf.RoundToInt((float)(old - oldF[i]) / (oldF[i + 1] - oldF[i]) * (newF[i + 1] - newF[i]));
            return Max;
        }

        /// <summary>
        /// Used when the file's tiers fail TiersOk: one floor per Standing, in enum order.
        /// </summary>
        private static readonly int[] DefaultFloors = { -42000, -10000, -5000, 0, 5000, 10000, 15000, 20000 };
        /// <summary>
        /// Rounds to the nearest integer, so with a GainScale of 2 an amount of 75 becomes 150.
        /// </summary>
        public static int Scaled(int amount) { return Mathf.RoundToInt(amount * GainScale); }

        /// <summary>
        /// Null after a clean load. Otherwise it holds the last parse message or the tiers
        /// complaint, and it is cleared before the built-in file is tried.
        /// </summary>
        public static string LoadError;
        // Read factions.json from the plugin folder; a rejected override falls
        // back to the built-in file, and bad tiers to the defaults
        public static void Load(string json)
        {
            LoadError = null;
            FileRow f = null;
            string exe = System.IO.Path.GetDirectoryName(typeof(Reputation).Assembly.Location) ?? "";
            string path = System.IO.Path.Combine(exe, "factions.json");
            // Off the disk only when the caller wants the file; json!=null
            // reads what it was handed.
            bool fromDisk = json == null && DataFiles.UseOverride(path);
            // With neither handed json nor readable file text, "{}" parses to a FileRow of
            // defaults. A parse failure leaves f null and keeps the message.
            try { f = Parse(json ?? DataFiles.Text(path) ?? "{}"); }
            catch (System.Exception ex) { LoadError = ex.Message; }
            // Only a file read from disk is rejected and replaced by the built-in file. Handed
            // json goes straight to the checks below.
            if (fromDisk && (f == null || !TiersOk(f)))
            {
                DataFiles.Rejected(path, LoadError ?? "needs 8 tiers with rising floors");
                LoadError = null;
                try { f = Parse(DataFiles.BuiltIn("factions.json") ?? "{}"); }
                catch (System.Exception ex) { LoadError = ex.Message; }
            }
            // If every parse failed, the class defaults apply, and their empty tier list then
            // fails TiersOk.
            if (f == null) f = new FileRow();
            if (!TiersOk(f))
            {
                if (LoadError == null) LoadError = "factions.json needs 8 tiers with rising floors";
                // Names come from the enum and floors from DefaultFloors, so this table always
                // lines up with Standing.
                f.Tiers = Enumerable.Range(0, 8).Select(i => new TierRow { Name = ((Standing)i).ToString(), Floor = DefaultFloors[i] }).ToList();
            }
            _data = f;
            // Floors[i] is the bottom of Standing i, and TiersOk guarantees eight strictly rising
            // values.
            _floors = f.Tiers.Select(t => t.Floor).ToArray();
            _discounts = new int[8];
            for (int i = 0; i < 8; i++)
            {
                int p = 0;
                // A standing missing from DiscountPct reads as 0.
                if (f.DiscountPct != null) f.DiscountPct.TryGetValue(((Standing)i).ToString(), out p);
                // Each discount is at least the one below it and stays within 0 to 90. For
                // example, Friendly at 5 with no Honored entry gives Honored 5, and a value of 120
                // becomes 90.
                _discounts[i] = Mathf.Clamp(Math.Max(p, i > 0 ? _discounts[i - 1] : 0), 0, 90);
            }
            // The colour and cloak base fall back to fixed defaults. Null rivals, rivals with no
            // id, and rivals with a share of 0 or less are dropped.
            _factions = (f.Factions ?? new List<FactionRow>()).Select(r => new Faction(r.Id, r.Name, r.Color ?? "#cccccc", r.CloakBase ?? "CapeDeerHide", r.Tier, r.CloakOf)
            {
                Rivals = (r.Rivals ?? new List<Rival>()).Where(x => x != null && !string.IsNullOrEmpty(x.Id) && x.Pct > 0).ToList(),
            }).ToArray();
        }

        private static FileRow Parse(string text)
        {
            // A text of "null" deserializes to null, which Load treats like a failed parse.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<FileRow>(text,
                new Newtonsoft.Json.JsonSerializerSettings { ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver() });
        }

        private static bool TiersOk(FileRow d)
        {
            bool ok = d.Tiers != null && d.Tiers.Count == 8;
            // Requires exactly eight tiers, each floor strictly above the one before, so equal
            // floors fail.
            for (int i = 1; ok && i < 8; i++) ok = d.Tiers[i].Floor > d.Tiers[i - 1].Floor;
            return ok;
        }

        public static Faction[] Factions { get { if (_factions == null) Load(null); return _factions; } }
        private static FileRow _data;
        private static Faction[] _factions;
        private static FileRow Data { get { if (_data == null) Load(null); return _data; } }
        private static int[] _floors;
        private static int[] _discounts;
        private static int[] Floors { get { if (_floors == null) Load(null); return _floors; } }
        public static int Min { get { return Data.Min; } }
        public static int Max { get { return Data.Max; } }
        /// <summary>
        /// Kept at 0.01 or more, so a zero or negative value in the file cannot wipe out or invert
        /// gains.
        /// </summary>
        public static float GainScale { get { return Mathf.Max(0.01f, Data.GainScale); } }
        public static Standing RefuseAt { get { return ParseStanding(Data.RefuseAt, Standing.Hostile); } }
        /// <summary>
        /// A standing refuses when it is at or below RefuseAt; with the default of Hostile, that
        /// means Hated and Hostile.
        /// </summary>
        public static bool Refuses(Standing s) { return s <= RefuseAt; }
        public static int RivalFloor { get { return Data.RivalFloor; } }
        /// <summary>
        /// Scaled like every gain: 500 at the default scale of 2 gives 1000.
        /// </summary>
        public static int GuardKillLoss { get { return Scaled(Data.Values.GuardKillLoss); } }

        // ---- play ----
        // The camp a quest answers to: its own, else its giver's, else the starter camp
        public static string FactionOf(QuestDef q)
        {
            if (q == null) return null;
            if (!string.IsNullOrEmpty(q.repFaction)) return q.repFaction;
            // An NPC's camp goes through Canon, so "capital" becomes "starter". A repFaction is
            // returned as written, and Get canonicalizes it later.
            string camp = QuestManager.Npc(q.npc)?.camp;
            if (!string.IsNullOrEmpty(camp)) return Canon(camp);
            return "starter";
        }

        // A quest's own value, else a trip, a big or a plain quest's
        public static int QuestValue(QuestDef q)
        {
            // A quest whose camp is not in the file is worth nothing.
            if (q == null || Get(FactionOf(q)) == null) return 0;
            // A nonzero per-quest value overrides the table but is still scaled.
            if (q.reputation != 0) return Scaled(q.reputation);
            ValueRow v = Data.Values;
            // Any explore objective makes the quest a trip, even when xpLevels is 0.45 or more.
            bool trip = q.objectives.Any(o => o.type == "explore");
            return Scaled(trip ? v.Trip : (q.xpLevels >= 0.45f ? v.BigQuest : v.Quest));
        }
        // A kill's worth by rank; halved, then nothing, as the mob falls
        // below the player's level
        public static int KillValue(bool leader, World.MobRank rank, int creatureLevel, int playerLevel)
        {
            ValueRow v = Data.Values;
            // Leader outranks everything, then Champion, then Elite, then a plain kill.
            int baseAny = Scaled(leader ? v.Leader : rank == World.MobRank.Champion ? v.Champion
                                       : rank == World.MobRank.Elite ? v.Elite : v.Kill);
            // For example, take an Elite worth 50 after scaling and a player at level 12. A
            // creature at level 10 gives 50, one at level 8 (gap 4) gives 25, and one at level 6
            // (gap 6) gives 0.
            int gap = playerLevel - creatureLevel;
            if (playerLevel > 0 && gap >= 6) return 0;
            // A player level of 0 or less skips the level check entirely, and a mob above the
            // player's level gives full value.
            if (playerLevel <= 0 || gap < 3) return baseAny;
            return baseAny / 2;
        }

        // ---- standings ----
        // The quartermaster's cut of the charge at a standing
        public static int DiscountPct(Standing s) { if (_discounts == null) Load(null); return _discounts[(int)s]; }
        /// <summary>
        /// Rounds to the nearest coin and never goes below 1. For example, 100 at 10% off gives 90,
        /// and a price of 1 stays 1 at any discount.
        /// </summary>
        public static int Discounted(int price, Standing s)
        {
            return Mathf.Max(1, Mathf.RoundToInt(price * (100 - DiscountPct(s)) / 100f));
        }

        // What reaching a standing brings, for the toast and chat
        public static string RewardText(Faction f, Standing s)
        {
            // Standings below Friendly bring nothing and return an empty text, which
            // ReputationClient leaves out.
            switch (s)
            {
                case Standing.Friendly: return DiscountPct(s) + "% off at the quartermaster";
                case Standing.Honored: return DiscountPct(s) + "% off; a purse of " + Economy.Format(HonoredGold(f), false) + " by mail";
                // The camp's Tier, clamped into the zone list, picks the zone whose name the gear
                // carries.
                case Standing.Revered: return DiscountPct(s) + "% off; a piece of " + World.Zones.All[Mathf.Clamp(f.Tier, 0, World.Zones.All.Length - 1)].Name + " gear by mail" + GateText(f, s);
                case Standing.Exalted: return DiscountPct(s) + "% off; the " + CloakName(f) + " by mail" + GateText(f, s);
                default: return "";
            }
        }

        // The gates this standing has opened, for the toast and chat
        public static string GateText(Faction f, Standing s)
        {
            // Only gates whose minimum is exactly this standing are listed, so each gate is
            // announced once, at the moment it opens.
            string[] names = GatesOf(f.Id).Where(g => g.MinStanding == s)
                .Select(g => g.Label ?? g.Prefab).ToArray();
            return names.Length > 0 ? "; the quartermaster sells " + string.Join(", ", names) : "";
        }

        public static long HonoredGold(Faction f)
        {
            // Five times the quest reward for the Max of the camp's zone, with the zone chosen by
            // Tier as in RewardText.
            return Economy.QuestReward(World.Zones.All[Mathf.Clamp(f.Tier, 0, World.Zones.All.Length - 1)].Max) * 5;
        }

        // ---- the world's face of the book ----
        public static Faction Get(string id)
        {
            // Ids are canonicalized first, so "capital" finds the starter camp.
            id = Canon(id);
            return Factions.FirstOrDefault(f => f.Id == id);
        }

        // The capital is the starter camp
        public static string Canon(string camp) { return camp == "capital" ? "starter" : camp; }

        public static IEnumerable<Gate> GatesOf(string faction)
        {
            return Gates.Where(g => g.Faction == Canon(faction));
        }

        public static Gate GateFor(string faction, string prefab)
        {
            // The first gate for this prefab wins.
            return GatesOf(faction).FirstOrDefault(g => g.Prefab == prefab);
        }

        // The standing a point total lands at
        public static Standing StandingOf(int points)
        {
            // Searches from the top down to index 1, so any total below Floors[1] is Hated, even
            // one below Floors[0] or Min.
            for (int i = Floors.Length - 1; i > 0; i--)
                if (points >= Floors[i]) return (Standing)i;
            return Standing.Hated;
        }

        public static int Floor(Standing s) { return Floors[(int)s]; }

        public static void Progress(int points, out int into, out int span)
        {
            Standing s = StandingOf(points);
            int floor = Floors[(int)s];
            // Exalted has no next floor, so its bar ends at Max + 1. For example, with the default
            // floors a total of 7000 is Friendly, 2000 into a span of 5000.
            int ceiling = s == Standing.Exalted ? Max + 1 : Floors[(int)s + 1];
            // Clamped so that a total past the ceiling fills the bar without running over it.
            into = Mathf.Clamp(points - floor, 0, ceiling - floor);
            span = ceiling - floor;
        }
        public static string Name(Standing s) { return s.ToString(); }
        public static string ColorOf(Standing s)
        {
            switch (s)
            {
                // Hated and Hostile share a colour, and Friendly, Honored and Revered share the
                // default.
                case Standing.Hated: case Standing.Hostile: return "#e65242";
                case Standing.Unfriendly: return "#ff9e40";
                case Standing.Neutral: return "#e8d070";
                case Standing.Exalted: return "#5fe8c8";
                default: return "#73d161";
            }
        }

        public static string CloakPrefab(Faction f) { return CloakPrefix + f.Id; }
        public static string CloakName(Faction f) { return "Cloak of " + f.CloakOf; }
    }
}
