/*
 * Clones vanilla wood pieces into three extra hammer sets once the vanilla prefabs are loaded.
 * Build walks FineList, CoreList and DarkList; Add clones each source and maps its costs through
 * the set's cost function. Restyle then gives the clone's wood materials a swap material or a
 * cached tint. Each piece goes into Made or Skipped. Bind must run before the vanilla prefabs
 * arrive, since that is when it hooks Build. Later config changes only flip each made piece's
 * enabled flag through Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Building
{
    /// <summary>
    /// Record of one cloned piece, kept in Made and exposed through WoodSets.All.
    /// </summary>
    public sealed class WoodPieceInfo
    {
        /// <summary>
        /// Material is a description ("swapped for X" or "tinted"), not a Unity material, and Cost
        /// is the joined "Item xN" list.
        /// </summary>
        public string Set, Prefab, From, Name, Cost, Station, Material, Category;
        public int Comfort, ComfortGroup;
        public float Health;
        public Piece Piece;
    }

    // Adds alternate wood pieces to the hammer: fine wood and core wood versions of the
    // plain wood building pieces, and dark wood versions of the vanilla furniture at the
    // same comfort.
    //
    // Each piece is a clone of the vanilla one, so colliders, comfort data and piece
    // behaviour come across; only the costs and the look change. Where a source material
    // is found it replaces the wood materials, otherwise they are tinted. Iron, rope,
    // cloth and the like are never touched.
    public static class WoodSets
    {
        /// <summary>
        /// The clone's prefab name is prefix plus source name, e.g. "MMO_FineWood_woodwall"; a
        /// palisade entry gets "MMO_CoreWood_palisade" instead.
        /// </summary>
        public const string FinePrefix = "MMO_FineWood_";
        public const string CorePrefix = "MMO_CoreWood_";
        public const string DarkPrefix = "MMO_DarkWood_";

        /// <summary>
        /// Filled only by Add; Refresh walks it to apply the config switches.
        /// </summary>
        private static readonly List<WoodPieceInfo> Made = new List<WoodPieceInfo>();
        /// <summary>
        /// Entries read "set: source", with a reason appended when cloning or configuring failed.
        /// </summary>
        private static readonly List<string> Skipped = new List<string>();
        /// <summary>
        /// Tinted copies keyed by source material, so every clone of one tint using one vanilla
        /// material shares one tinted instance.
        /// </summary>
        private static readonly Dictionary<Material, Material> Tinted = new Dictionary<Material, Material>();

        // One switch per set.
        public static ConfigEntry<bool> FineWoodSet, CoreWoodSet, DarkFurniture;

        /// <summary>
        /// Both properties hand out the live lists, so callers see later additions.
        /// </summary>
        public static IList<WoodPieceInfo> All => Made;
        public static IList<string> Missing => Skipped;

        // Source prefab (alternatives split by '|') and the display name.
        private static readonly string[][] FineList =
        {
            new[] { "woodwall", "Fine wood wall 2x2" },
            new[] { "wood_wall_half", "Fine wood half wall" },
            new[] { "wood_wall_quarter", "Fine wood wall 1x1" },
            new[] { "wood_floor", "Fine wood floor 2x2" },
            new[] { "wood_floor_1x1", "Fine wood floor 1x1" },
            new[] { "wood_beam", "Fine wood beam 2 m" },
            new[] { "wood_beam_26", "Fine wood beam 26 degrees" },
            new[] { "wood_beam_45", "Fine wood beam 45 degrees" },
            new[] { "wood_pole", "Fine wood pole 1 m" },
            new[] { "wood_pole2", "Fine wood pole 2 m" },
            new[] { "wood_roof", "Fine wood roof 26 degrees" },
            new[] { "wood_roof_45", "Fine wood roof 45 degrees" },
            new[] { "wood_roof_top", "Fine wood ridge 26 degrees" },
            new[] { "wood_roof_top_45", "Fine wood ridge 45 degrees" },
            new[] { "wood_roof_icorner", "Fine wood roof inner corner 26 degrees" },
            new[] { "wood_roof_ocorner", "Fine wood roof outer corner 26 degrees" },
            new[] { "wood_roof_icorner_45", "Fine wood roof inner corner 45 degrees" },
            new[] { "wood_roof_ocorner_45", "Fine wood roof outer corner 45 degrees" },
            new[] { "wood_wall_roof", "Fine wood roof wall 26 degrees" },
            new[] { "wood_wall_roof_45", "Fine wood roof wall 45 degrees" },
            new[] { "wood_wall_roof_top", "Fine wood roof wall top 26 degrees" },
            new[] { "wood_wall_roof_top_45", "Fine wood roof wall top 45 degrees" },
            new[] { "wood_stair", "Fine wood stairs" },
            new[] { "wood_stepladder", "Fine wood step ladder" },
            new[] { "wood_ladder", "Fine wood ladder" },
            new[] { "wood_door", "Fine wood door" },
            new[] { "wood_gate", "Fine wood gate" },
            new[] { "wood_window", "Fine wood window frame" },
            new[] { "wood_fence", "Fine wood fence" },
        };

        /// <summary>
        /// A third element "palisade" gives the second wood_fence entry its own prefab name and
        /// makes Add stretch it in height, so it does not collide with the plain fence clone.
        /// </summary>
        private static readonly string[][] CoreList =
        {
            new[] { "woodwall", "Core wood wall 2x2" },
            new[] { "wood_wall_half", "Core wood half wall" },
            new[] { "wood_floor", "Core wood floor 2x2" },
            new[] { "wood_floor_1x1", "Core wood floor 1x1" },
            new[] { "wood_roof", "Core wood roof 26 degrees" },
            new[] { "wood_roof_45", "Core wood roof 45 degrees" },
            new[] { "wood_roof_top", "Core wood ridge 26 degrees" },
            new[] { "wood_roof_top_45", "Core wood ridge 45 degrees" },
            new[] { "wood_stair", "Core wood stairs" },
            new[] { "wood_window", "Core wood window frame" },
            new[] { "wood_fence", "Core wood fence" },
            new[] { "wood_gate|wood_fence_gate", "Core wood fence gate" },
            new[] { "wood_fence", "Core wood palisade", "palisade" },
        };

        /// <summary>
        /// Alternatives split by '|' are tried in order, and the first prefab that has a Piece is
        /// used.
        /// </summary>
        private static readonly string[][] DarkList =
        {
            new[] { "piece_table", "Dark wood table" },
            new[] { "piece_table_round", "Dark wood round table" },
            new[] { "piece_table_oak", "Dark wood long table" },
            new[] { "piece_chair", "Dark wood chair" },
            new[] { "piece_chair02", "Dark wood armchair" },
            new[] { "piece_chair03", "Dark wood high chair" },
            new[] { "piece_bench01", "Dark wood bench" },
            new[] { "piece_logbench01", "Dark wood log bench" },
            new[] { "piece_stool01|piece_stool", "Dark wood stool" },
            new[] { "piece_shelf|piece_wallshelf", "Dark wood shelf" },
            new[] { "piece_bed02", "Dark wood bed" },
        };

        // The dark wood pieces that give the dark material and cost item, first one that
        // exists.
        private static readonly string[] DarkSources = { "darkwood_beam", "darkwood_pole", "darkwood_pole4", "darkwood_roof" };

        // Everything that is not plain wood: never replaced, never tinted.
        private static readonly string[] Protected =
            { "iron", "metal", "bronze", "nail", "rope", "cloth", "fur", "leather", "hide", "straw",
              "thatch", "stone", "glass", "brass", "chain", "hinge", "fabric", "wool", "banner", "flame",
              "fire", "shadow", "collider" };

        /// <summary>
        /// Each switch is a server config entry. Changing one re-runs Refresh, and Build is hooked
        /// to run when vanilla prefabs become available.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            FineWoodSet = ServerConfig.Bind(config, "Building", "FineWoodSet", true, "Fine wood building pieces in the hammer (walls, floors, roofs, beams, stairs, doors, fences)");
            CoreWoodSet = ServerConfig.Bind(config, "Building", "CoreWoodSet", true, "Core wood building pieces the game lacks (walls, floors, roofs, stairs, window, fences, palisade)");
            DarkFurniture = ServerConfig.Bind(config, "Building", "DarkFurniture", true, "Dark wood versions of the game's tables, chairs, benches, stools, shelves and bed (same comfort)");
            FineWoodSet.SettingChanged += (s, e) => Refresh();
            CoreWoodSet.SettingChanged += (s, e) => Refresh();
            DarkFurniture.SettingChanged += (s, e) => Refresh();
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        /// <summary>
        /// A switch that was never bound counts as on. Any set name other than "fine" or "core"
        /// falls through to the dark switch.
        /// </summary>
        private static bool On(string set)
            => set == "fine" ? FineWoodSet == null || FineWoodSet.Value
             : set == "core" ? CoreWoodSet == null || CoreWoodSet.Value
             : DarkFurniture == null || DarkFurniture.Value;

        /// <summary>
        /// Pieces are never unregistered; turning a set off only clears m_enabled on its pieces.
        /// </summary>
        private static void Refresh()
        {
            foreach (var m in Made)
                if (m.Piece != null) m.Piece.m_enabled = On(m.Set);
        }

        /// <summary>
        /// Runs once: it builds every set, then applies the switches and logs counts.
        /// </summary>
        private static void Build()
        {
            // Unhooked first, so a second firing of the event cannot clone everything again.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;
            // Without the item database it returns before Refresh and the summary, leaving Made
            // empty.
            if (ObjectDB.instance == null) { Plugin.Log.LogWarning("Wood sets: no item database yet, no pieces"); return; }
            try
            {
                // Core pieces take the log pole's main material, or the core stack's if the pole
                // is missing; with neither, they fall back to tinting.
                var oakSwap = MainMaterial(PrefabManager.Instance.GetPrefab("wood_pole_log"))
                           ?? MainMaterial(PrefabManager.Instance.GetPrefab("wood_core_stack"));

                // Fine pieces get no swap material, so their wood is always tinted.
                foreach (var e in FineList) Add("fine", FinePrefix, e, null, c => FineCost(c));
                foreach (var e in CoreList) Add("core", CorePrefix, e, oakSwap, c => CoreCost(c));

                GameObject darkSrc = null;
                // Stops at the first dark source that exists; if none does, darkSrc ends null and
                // dark pieces are tinted.
                foreach (var s in DarkSources) if ((darkSrc = PrefabManager.Instance.GetPrefab(s)) != null) break;
                var darkSwap = MainMaterial(darkSrc);
                // First non-nail requirement of the dark source. When it is null, DarkCost leaves
                // every cost unchanged.
                var darkItem = darkSrc != null ? FirstItem(darkSrc.GetComponent<Piece>()) : null;
                foreach (var e in DarkList)
                    Add("dark", DarkPrefix, e, darkSwap, c => DarkCost(c, darkItem));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Wood sets failed: " + ex.Message); }

            // Runs even when the try block threw partway, so whatever was made still follows the
            // switches.
            Refresh();
            Plugin.Log.LogInfo($"Wood sets: {Made.Count} pieces ({Made.Count(m => m.Set == "fine")} fine, {Made.Count(m => m.Set == "core")} core, {Made.Count(m => m.Set == "dark")} dark), {Skipped.Count} vanilla pieces not found");
        }

        /// <summary>
        /// A wall needing Wood x2 and IronNails x4 becomes FineWood x2 and BronzeNails x4; other
        /// items pass through.
        /// </summary>
        private static string FineCost(string item)
            => item == "Wood" ? "FineWood" : item == "IronNails" ? "BronzeNails" : item;
        /// <summary>
        /// Only Wood is replaced, by RoundLog, keeping the amount.
        /// </summary>
        private static string CoreCost(string item)
            => item == "Wood" ? "RoundLog" : item;
        /// <summary>
        /// Both Wood and FineWood become the dark item, but only when one was found.
        /// </summary>
        private static string DarkCost(string item, string darkItem)
            => (item == "Wood" || item == "FineWood") && !string.IsNullOrEmpty(darkItem) ? darkItem : item;

        /// <summary>
        /// Returns the first requirement whose item is not named with an ordinal "Nails" suffix,
        /// skipping empty slots, or null.
        /// </summary>
        private static string FirstItem(Piece p)
        {
            if (p == null || p.m_resources == null) return null;
            foreach (var r in p.m_resources)
                if (r.m_resItem != null && !r.m_resItem.gameObject.name.EndsWith("Nails", StringComparison.Ordinal))
                    return r.m_resItem.gameObject.name;
            return null;
        }

        /// <summary>
        /// Clones one list entry into the hammer. Failures are recorded in Skipped, so one bad
        /// piece does not stop the rest.
        /// </summary>
        private static void Add(string set, string prefix, string[] entry, Material swap, Func<string, string> cost)
        {
            string source = null;
            GameObject src = null;
            // src is overwritten on each try and only used when a candidate with a Piece broke the
            // loop.
            foreach (var candidate in entry[0].Split('|'))
            {
                var g = PrefabManager.Instance.GetPrefab(candidate);
                src = g;
                if (g != null && g.GetComponent<Piece>() != null) { source = candidate; break; }
            }
            // The whole entry text, alternatives included, is recorded when no candidate exists.
            if (source == null) { Skipped.Add(set + ": " + entry[0]); return; }
            // Any exception from here on lands in Skipped with its message, even after the clone
            // was created.
            try
            {
                // Only the palisade marker sets this; the name says gate, but it means the
                // stretched palisade.
                bool gate = entry.Length > 2 && entry[2] == "palisade";
                string name = prefix + (gate ? "palisade" : source);
                var clone = PrefabManager.Instance.CreateClonedPrefab(name, source);
                if (clone == null) { Skipped.Add(set + ": " + source + " (clone failed)"); return; }

                // Requirements come from the source piece; each amount is kept, each item goes
                // through the set's cost mapping, and all are recoverable.
                var from = src.GetComponent<Piece>();
                var cfgs = new List<RequirementConfig>();
                foreach (var r in from.m_resources)
                {
                    // Empty requirement slots are dropped rather than mapped.
                    if (r.m_resItem == null) continue;
                    cfgs.Add(new RequirementConfig { Item = cost(r.m_resItem.gameObject.name), Amount = r.m_amount, Recover = true });
                }
                // Any positive comfort picks the comfort description and the shared-name rule
                // below.
                bool comfort = from.m_comfort > 0;
                var custom = new CustomPiece(clone, new PieceConfig
                {
                    Name = entry[1],
                    Description = Describe(set, comfort),
                    PieceTable = PieceTables.Hammer,
                    Requirements = cfgs.ToArray(),
                });
                PieceManager.Instance.AddPiece(custom);
                var piece = custom.Piece;
                if (comfort) piece.m_name = from.m_name; // same name as the source, so the comfort does not add up

                // Worked out before Restyle, from the swap choice alone, for the diagnostic
                // record.
                string appearance = swap != null ? "swapped for " + swap.name : "tinted";
                Restyle(clone, set, swap);
                // Heights scale by 1.6, so a child at local y = 1 moves to y = 1.6.
                if (gate) StretchHeight(clone, 1.6f);

                // Health is read from the clone, and 0 when it has no WearNTear.
                var wnt = clone.GetComponent<WearNTear>();
                Made.Add(new WoodPieceInfo
                {
                    Set = set, Prefab = name, From = source, Name = entry[1], Piece = piece, Material = appearance,
                    Cost = string.Join(", ", cfgs.Select(r => r.Item + " x" + r.Amount).ToArray()),
                    Station = from.m_craftingStation != null ? from.m_craftingStation.name : null,
                    Comfort = from.m_comfort, ComfortGroup = (int)from.m_comfortGroup,
                    Health = wnt != null ? wnt.m_health : 0f,
                    Category = from.m_category.ToString(),
                });
            }
            catch (Exception ex) { Skipped.Add(set + ": " + source + " (" + ex.Message + ")"); }
        }

        /// <summary>
        /// Builds the hammer description from the set and from whether the source gives comfort.
        /// </summary>
        private static string Describe(string set, bool comfort)
            => (set == "fine" ? "A fine wood version" : set == "core" ? "A core wood version" : "A dark wood version")
             + " of a plain wood piece." + (comfort ? " It gives the same comfort as the plain one and does not add to it." : " It is as sturdy as the plain one.");

        /// <summary>
        /// Returns the first unprotected material on the first usable MeshRenderer, inactive
        /// children included. Renderers named with shadow or collider are skipped, and null means
        /// nothing usable.
        /// </summary>
        private static Material MainMaterial(GameObject prefab)
        {
            if (prefab == null) return null;
            foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                string n = r.name.ToLowerInvariant();
                if (n.Contains("shadow") || n.Contains("collider")) continue;
                foreach (var m in r.sharedMaterials)
                    if (m != null && !IsProtected(m)) return m;
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive substring test, so a material named "Wood_Iron_mat" counts as protected
        /// because it contains "iron".
        /// </summary>
        private static bool IsProtected(Material m)
        {
            string n = m.name.ToLowerInvariant();
            foreach (var p in Protected)
                if (n.Contains(p)) return true;
            return false;
        }

        /// <summary>
        /// Only mesh and skinned renderers are touched. The edited array is assigned back only when
        /// a slot changed, because sharedMaterials hands out a copy.
        /// </summary>
        private static void Restyle(GameObject go, string set, Material swap)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                var mats = r.sharedMaterials;
                bool dirty = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null || IsProtected(mats[i])) continue;
                    // The swap material wins over tinting. Tint may return the same material, and
                    // that slot is left as it is.
                    var repl = swap != null ? swap : Tint(mats[i], set);
                    if (repl != null && repl != mats[i]) { mats[i] = repl; dirty = true; }
                }
                if (dirty) r.sharedMaterials = mats;
            }
        }

        // Fine: lighter. Dark: a bit under half as bright.
        private static Material Tint(Material m, string set)
        {
            // A material with no _Color cannot be tinted and stays as it is.
            if (!m.HasProperty("_Color")) return m;
            // Every set other than fine, core included, gets the "_dark" suffix and the dark
            // multipliers.
            string suffix = set == "fine" ? "_fine" : "_dark";
            // The cache is keyed by source material alone, and the name check stops a "_fine" copy
            // being reused for a dark request. In that case a new copy replaces the entry.
            if (Tinted.TryGetValue(m, out var cached) && cached.name == m.name + suffix) return cached;
            var n = new Material(m) { name = m.name + suffix };
            var c = m.GetColor("_Color");
            // For colour (0.6, 0.5, 0.4), fine gives (0.9, 0.675, 0.44) and dark gives (0.27, 0.2,
            // 0.152); alpha is kept.
            n.SetColor("_Color", set == "fine"
                ? new Color(c.r * 1.5f, c.g * 1.35f, c.b * 1.1f, c.a)
                : new Color(c.r * 0.45f, c.g * 0.4f, c.b * 0.38f, c.a));
            // Overwrites any cached copy of the other suffix, so a later request for that tint
            // builds it anew.
            Tinted[m] = n;
            return n;
        }

        // Stretches the piece in height: every child's position, every child's scale except
        // the snap points, and the box colliders on the root.
        private static void StretchHeight(GameObject go, float factor)
        {
            // Enumerating a transform visits direct children only; deeper objects follow through
            // their parent's scale. Snap points move but keep their scale.
            foreach (Transform t in go.transform)
            {
                var s = t.localScale;
                var p = t.localPosition;
                if (!t.CompareTag("snappoint")) t.localScale = new Vector3(s.x, s.y * factor, s.z);
                t.localPosition = new Vector3(p.x, p.y * factor, p.z);
            }
            // Only box colliders on the root object are resized here; colliders on children scale
            // with their transforms.
            foreach (var b in go.GetComponents<BoxCollider>())
            {
                b.size = new Vector3(b.size.x, b.size.y * factor, b.size.z);
                b.center = new Vector3(b.center.x, b.center.y * factor, b.center.z);
            }
        }
    }
}
