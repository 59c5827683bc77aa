using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.World.Builds
{
    /// <summary>
    /// Opt-in settlement growth: the capital's second ring (plan town_capital_ring, merged onto
    /// the capital's plan at read time), and inns at the outposts from the start. Each is a
    /// server config switch.
    /// </summary>
    public static class CapitalExpansion
    {
        /// <summary>From the center: how far the capital's ring reaches.</summary>
        public const float RingReach = 125f;
        /// <summary>
        /// MergeRing loads the plan file of this name.
        /// </summary>
        public const string RingPlan = "town_capital_ring";
        static ConfigEntry<bool> _ring, _inns;
        static ConfigEntry<string> _innZones;

        public static void Bind(ConfigFile config)
        {
            // All three entries go through ServerConfig, so the server's values apply.
            _ring = ServerConfig.Bind(config, "CapitalRing", "Enabled", false,
                "Jarlsheim's second ring: farmsteads, fields and pens outside the wall (off: nothing is built there; applies when the world loads)");
            _inns = ServerConfig.Bind(config, "OutpostInns", "Enabled", false,
                "Inns at the outposts from the start, with an innkeeper selling food and mead (off: a building site until the zone's boss, as before)");
            _innZones = ServerConfig.Bind(config, "OutpostInns", "Camps", "forest",
                "Which outposts have their inn from the start, comma separated (forest, swamp, ...). Add a camp only when its zone is open");
        }

        public static bool RingEnabled => _ring != null && _ring.Value;
        public static bool InnsEnabled => _inns != null && _inns.Value;

        /// <summary>Whether this outpost has its inn from the start.</summary>
        public static bool InnAt(string camp) => InnsEnabled && _innZones != null
            && !string.IsNullOrEmpty(camp)
            && _innZones.Value.Split(',').Any(z => string.Equals(z.Trim(), camp, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Keys take the forms "ring:capital", "inn:&lt;camp&gt;" and "noinn:&lt;camp&gt;".
        /// </summary>
        public static bool IsKey(string k) => k != null &&
            (k == "ring:capital" || k.StartsWith("inn:", StringComparison.Ordinal)
            || k.StartsWith("noinn:", StringComparison.Ordinal));

        /// <summary>
        /// Call this only with a key IsKey accepts. "inn:x" and "noinn:x" are always opposite, so
        /// exactly one of the two is on.
        /// </summary>
        public static bool On(string k)
        {
            if (k == "ring:capital") return RingEnabled;
            if (k.StartsWith("inn:", StringComparison.Ordinal)) return InnAt(k.Substring(4));
            return k.StartsWith("noinn:", StringComparison.Ordinal) && !InnAt(k.Substring(6));
        }

        /// <summary>
        /// Called while the plan is loaded: when the ring is on, its pieces join the capital's
        /// plan before anything is built.
        /// </summary>
        public static void MergeRing(TownPlan plan)
        {
            // This has to run before anything is built, since the ring's pieces are appended after
            // the capital's own.
            if (plan == null || !RingEnabled) return;
            var ring = BuildFiles.Load<TownPlan>(RingPlan);
            if (ring == null) { Plugin.Log.LogWarning("Builds: the capital's ring is on but town_capital_ring.json is missing"); return; }
            plan.squares.AddRange(ring.squares);
            plan.streets.AddRange(ring.streets);
            plan.buildings.AddRange(ring.buildings);
            plan.props.AddRange(ring.props);
            plan.npcs.AddRange(ring.npcs);
            // The plan keeps the larger clear radius, so the ring's outer ground is cleared too.
            plan.clearRadius = Math.Max(plan.clearRadius, ring.clearRadius);
        }
    }
}
