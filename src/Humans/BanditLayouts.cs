/*
 * Works out which layout file each bandit camp uses, loads and parses it, turns it to the camp's
 * yaw and caches the result by camp id. PlanOf is the entry point: NameOf picks the file, Turn
 * rotates the parsed plan in place, and Cache keeps that plan until Reset clears it. A missing or
 * broken file is cached as null, so it is reported only once until the next Reset.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Quests;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Humans
{
    public static class BanditLayouts
    {
        /// <summary>
        /// Each character is one layout suffix, so the string's length is the number of variants
        /// per band.
        /// </summary>
        public const string Variants = "abc";
        private static readonly Dictionary<string, TownPlan> Cache = new Dictionary<string, TownPlan>();

        public static void Reset()
        {
            Cache.Clear();
        }

        public static string NameOf(BanditCamps.Camp c)
        {
            // Strongholds always use the band's single hold layout instead of a lettered variant.
            if (c.Stronghold) return "bandit_" + c.Band.Id + "_hold";
            uint h = QuestAreas.Hash("layout:" + c.Id);
            // The sum wraps unchecked and is read as uint, so a negative sum still gives a valid
            // index; a sum of 7 gives 7 % 3 = 1, suffix 'b'.
            return "bandit_" + c.Band.Id + "_" + Variants[(int)(unchecked((uint)((int)h + c.Index)) % (uint)Variants.Length)];
        }

        // The camp's layout, spun around its own centre: the json sits anywhere, the
        // camp decides.
        public static TownPlan PlanOf(BanditCamps.Camp c)
        {
            // A cached null also counts as a hit, so a missing layout is not read again.
            if (Cache.TryGetValue(c.Id, out var hit)) return hit;
            TownPlan plan = null;
            var text = BuildFiles.ReadText(NameOf(c));
            if (text != null)
            {
                // The cached plan is already turned to the camp's yaw, so Turn must not be applied
                // to it again.
                try { plan = Turn(JsonConvert.DeserializeObject<TownPlan>(text), c.Yaw); }
                catch (Exception ex) { Plugin.Log.LogError("Bandit camps: " + NameOf(c) + ".json is broken: " + ex.Message); }
            }
            else Plugin.Log.LogWarning("Bandit camps: no layout " + NameOf(c));
            Cache[c.Id] = plan;
            return plan;
        }

        private struct S { public float cos, sin; }

        /// <summary>
        /// Rotates the plan in place about its origin and returns the same instance. Positions go
        /// through spin, while headings and gate angles just gain the yaw in degrees. Squares,
        /// streets, buildings, props and npcs are enumerated without null checks.
        /// </summary>
        public static TownPlan Turn(TownPlan p, float yaw)
        {
            if (p == null) return null;
            var r = yaw * Mathf.Deg2Rad;
            var s = new S { cos = Mathf.Cos(r), sin = Mathf.Sin(r) };
            if (p.plaza != null) spin(ref p.plaza.x, ref p.plaza.z, ref s);
            foreach (var sq in p.squares) spin(ref sq.x, ref sq.z, ref s);
            if (p.palisade != null) for (int i = 0; i < p.palisade.gates.Count; i++) p.palisade.gates[i] += yaw;
            foreach (var st in p.streets) foreach (var pt in st.points) { var x = pt[0]; var z = pt[1]; spin(ref x, ref z, ref s); pt[0] = x; pt[1] = z; }
            foreach (var b in p.buildings)
            {
                // A face given as an x/z direction is rotated like a position; without it the
                // building's yaw is shifted instead.
                if (b.face != null && b.face.Length >= 2) { var f0 = b.face[0]; var f1 = b.face[1]; spin(ref f0, ref f1, ref s); b.face[0] = f0; b.face[1] = f1; }
                else b.yaw += yaw;
                spin(ref b.x, ref b.z, ref s);
            }
            // Props and npcs tied to a building are left as they are.
            foreach (var c in p.props) if (c.building == null) { spin(ref c.x, ref c.z, ref s); c.yaw += yaw; }
            foreach (var n in p.npcs) if (n.building == null) { spin(ref n.x, ref n.z, ref s); n.facing += yaw; }
            return p;
        }

        private static void spin(ref float x, ref float z, ref S s)
        {
            // This matches Unity's positive yaw about Y: with yaw 90, cos 0 and sin 1, the point
            // (1, 0) becomes (0, -1).
            var nx = x * s.cos + z * s.sin;
            var nz = -x * s.sin + z * s.cos;
            x = nx;
            z = nz;
        }
    }
}
