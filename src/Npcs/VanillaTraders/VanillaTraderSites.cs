using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Humans;
using ValheimMMO.World.Builds;
using static ValheimMMO.World.Camps;

namespace ValheimMMO.Npcs.VanillaTraders
{
    // Every vanilla trader camp in the world. This class says where those camps are and which
    // layout they are built from; the camp builder is told when the site set changes.
    public static class VanillaTraderSites
    {
        public sealed class Site
        {
            public string Id;   // vtrader/<kind>
            public string Kind;
            public float X, Z;
            public float Yaw;   // turns the plan's layout at this point
        }

        // The camp ids of the traders' towns start with this.
        public const string Prefix = "vtrader/";

        public const float TerrainRange = 300f;

        public const float DecorRange = 160f;

        public const float DecorHide = 210f;

        public const float ClearRange = 200f;

        public static int Version; // raised when the site set changes

        static List<Site> _list = new List<Site>();
        public static IReadOnlyList<Site> List => _list;

        // The same sites as camps.
        static List<Camp> _camps = new List<Camp>();
        public static List<Camp> Camps => _camps;

        public static void Set(IEnumerable<Site> sites)
        {
            // A null input gives an empty set. Sites with no id or with a kind VanillaTraderKinds
            // doesn't know are dropped.
            var next = (sites ?? Enumerable.Empty<Site>())
                .Where(s => s != null && s.Id != null && Get(s.Kind) != null).ToList();
            // Skipping an unchanged list keeps the builder's camps and Version as they are.
            // Positions and yaw count as unchanged within 0.01.
            if (Same(next)) return;
            // The old camp ids are forgotten before the lists are replaced, while they can still
            // be read.
            if (_camps.Count > 0) CampBuilder.Forget(_camps.Select(c => c.Id)); // sites moved on
            _list = next;
            _camps = next.Select(s => new Camp
            {
                Id = s.Id, Name = (Get(s.Kind)?.Name ?? s.Kind) + "'s road camp",
                Position = new Vector3(s.X, 0f, s.Z),
            }).ToList();
            Version++;
        }

        // Equal lists are no-ops.
        static bool Same(List<Site> next)
        {
            // The check goes by position in the list, so the same sites in another order count as
            // a change.
            if (next.Count != _list.Count) return false;
            for (int k = 0; k < next.Count; k++)
                if (next[k].Id != _list[k].Id || Mathf.Abs(next[k].X - _list[k].X) > 0.01f
                    || Mathf.Abs(next[k].Z - _list[k].Z) > 0.01f || Mathf.Abs(next[k].Yaw - _list[k].Yaw) > 0.01f) return false;
            return true;
        }

        /// <summary>
        /// This goes through Set, so the builder forgets the camps and Version rises, but only if
        /// the set was not already empty.
        /// </summary>
        public static void Clear() { Set(null); }

        static VanillaTraderKind Get(string kind) => VanillaTraderKinds.Get(kind);

        // ----- answers -----

        public static bool IsSite(string campId)
        {
            return campId != null && campId.StartsWith(Prefix, StringComparison.Ordinal);
        }

        public static Site SiteOf(string campId)
        {
            // If two sites share an id, the first one in the list wins.
            return _list.FirstOrDefault(s => s.Id == campId);
        }

        public static string PlanName(string campId)
        {
            var s = SiteOf(campId);
            return s == null ? null : Get(s.Kind)?.Plan;
        }

        public static string ThemeName(string campId)
        {
            var s = SiteOf(campId);
            return s == null ? null : Get(s.Kind)?.Theme;
        }

        // The settlement this town is to be built as, read once and cached. Turned to the site's
        // own yaw.
        public static TownPlan Plan(string campId)
        {
            var site = SiteOf(campId);
            if (site == null) return null;
            // A cached null is returned too, so a missing or broken layout is not read again until
            // ResetPlans.
            if (Plans.TryGetValue(campId, out var cached)) return cached;
            TownPlan plan = null;
            var name = Get(site.Kind)?.Plan;
            var json = name == null ? null : BuildFiles.ReadText(name);
            if (json != null) { try { plan = BanditLayouts.Turn(JsonConvert.DeserializeObject<TownPlan>(json), site.Yaw); } catch (Exception e) { Plugin.Log.LogError($"Vanilla traders: {name}.json is broken: {e.Message}"); } }
            else Plugin.Log.LogWarning($"Vanilla traders: no layout {name}");
            Plans[campId] = plan;
            return plan;
        }

        /// <summary>
        /// Set does not clear these entries. A site whose yaw changes keeps its earlier turned plan
        /// until ResetPlans.
        /// </summary>
        static readonly Dictionary<string, TownPlan> Plans = new Dictionary<string, TownPlan>();

        // Forgets the cached plans, so the layouts are read fresh.
        public static void ResetPlans() { Plans.Clear(); }
    }

    public class VtSpot
    {
        public int Index;
        public bool Home;
        public string Site;
        public float X, Y, Z;
        public float Yaw;
        public float IconX, IconY, IconZ;
    }

    public class VtState
    {
        public string Id;
        public long ZdoUser;
        public uint ZdoId;
        public List<VtSpot> Spots = new List<VtSpot>();
        public List<string> Hidden = new List<string>();
        public int Current;
        public int Wander;
        public long NextMove;
        public long NextWander;
        public long LastMove;
        public int Moves;
        public int Wanders;
        public int Previous = -1;
        public bool Discovered = true;
        public string Mark = "";
    }
}
