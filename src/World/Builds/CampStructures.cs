/*
 * Turns a camp structure's type string and plan entry into the pieces and props it places through
 * a BuildKit, with themed pieces taken from the kit's Theme. Draw picks a per-type builder, and
 * Extents gives the same types a half width and half depth for their footprint. Both switch on the
 * same type strings, so a new type needs a case in each; unknown types draw nothing and get the
 * default footprint.
 */
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.World.Builds
{
    /// <summary>
    /// What one camp structure puts in the ground: the lean-to's bed, a tent's beds, a work
    /// camp's bench and dummies, the trophy display. Drawing and anchors stay with
    /// <see cref="Buildings"/>; this file says WHICH pieces a role means and how big the house is.
    /// </summary>
    public static class CampStructures
    {
        /// <summary>Either bed model.</summary>
        const string Bed = "piece_bed02|bed";

        /// <summary>
        /// Dispatches on the exact, case-sensitive type string; any unlisted type places nothing.
        /// </summary>
        public static void Draw(BuildKit k, BuildingDef b, string type)
        {
            switch (type)
            {
                case "tent": Tent(k, b); break;
                case "leanto": Leanto(k, b); break;
                // A missing role becomes "meat" and is lowercased first, so "Forge" and "forge"
                // both draw the forge camp.
                case "work": Work(k, (b.role ?? "meat").ToLowerInvariant()); break;
                case "trophy": Trophy(k); break;
                case "stockade": Stockade(k, b); break;
                case "windbreak": Windbreak(k, b); break;
            }
        }

        /// <summary>Half the width and depth a camp structure of this type covers.</summary>
        public static void Extents(BuildingDef b, string type, out float halfWidth, out float halfDepth)
        {
            switch (type)
            {
                case "leanto": halfWidth = Buildings.Even(b.width); halfDepth = 1.2f; break;
                case "work": halfWidth = halfDepth = 2.5f; break;
                case "trophy": halfWidth = halfDepth = 3f; break;
                case "stockade": halfWidth = Buildings.Even(b.width); halfDepth = 1.5f; break;
                // Tents, windbreaks and unknown types share this footprint; depth is clamped to at
                // least 1, so a zero depth still covers one unit.
                default: halfWidth = Buildings.Even(b.width); halfDepth = Mathf.Max(1, b.depth); break;
            }
        }

        static void Tent(BuildKit k, BuildingDef b)
        {
            int w = Buildings.Even(b.width), d = Mathf.Max(1, b.depth);
            Buildings.GableRoof(k, w, d, 0, 45, 0f, false, true);
            // One bed per two width units, at least one, spaced 2.4 apart around x = 0: with three
            // beds, x is -2.4, 0 and 2.4, all at z = -0.4·d.
            int beds = Mathf.Max(1, w / 2);
            for (int i = 0; i < beds; i++)
                k.Prop(Bed, new Vector3((i - (beds - 1) * 0.5f) * 2.4f, 0.05f, -d * 0.4f), 0f);
            // Role is matched exactly and case-sensitively here; a null role counts as empty, so
            // only "leader" adds the chest and rug.
            if ((b.role ?? "") == "leader")
            {
                k.Prop("piece_chest_wood", new Vector3(w * 0.55f, 0, -d + 0.9f), 200f);
                k.Prop("rug_deer|rug_fur", new Vector3(0, 0.02f, 0.6f));
            }
        }

        static void Leanto(BuildKit k, BuildingDef b)
        {
            Theme t = k.T;
            float half = Buildings.Even(b.width);
            k.RoofRow(26, out float run, out float ridgeZ);
            float rear = -run * 0.5f, front = run * 0.5f, height = 2f;
            // Lays 2 m bays from -half toward +half; the 0.1 margin stops float error from adding
            // a bay past the edge. With half = 3, x runs -3, -1, 1, covering -3 to 3. Each bay has
            // a low rear wall up to 2, a half piece from 2 to ridgeZ, and a roof slope at the
            // front edge at height 2.
            for (float x = -half; x < half - 0.1f; x += 2f)
            {
                Vector3 a = new Vector3(x, 0f, rear), c = new Vector3(x + 2f, 0f, rear);
                k.Fill(t.Upper, a, c, 0f, 2f);
                k.Fill(t.Half, a, c, 2f, ridgeZ);
                k.Slope(t.Roof(26), new Vector3(x + 1f, height, front), Vector3.back);
            }
            // Front posts sit 0.1 inside each end and rise 0.05 above the beam line, because they
            // start 0.05 below ground.
            foreach (int side in new[] { -1, 1 })
                k.Post(t.Pole, new Vector3(side * (half - 0.1f), -0.05f, front), height + 0.05f);
            k.Beam(t.Beam, new Vector3(-half, height, front), new Vector3(half, height, front));
            k.Prop(Bed, new Vector3(0, 0.05f, 0), 90f);
        }

        static void Work(BuildKit k, string role)
        {
            Theme t = k.T;
            switch (role)
            {
                // Covers "meat" and any role not listed below, so an unknown role still gets a
                // cooking camp.
                default:
                    foreach (int side in new[] { -1, 1 })
                        k.Post(t.Pole, new Vector3(side * 1.7f, -0.05f, 0f), 2f + 0.05f);
                    k.Beam(t.Beam, new Vector3(-1.7f, 2f, 0f), new Vector3(1.7f, 2f, 0f));
                    k.Prop("piece_cookingstation|piece_cauldron", new Vector3(0, 0, 0f));
                    k.Prop("wood_stack", new Vector3(-1.7f, 0f, 1.7f), 8f);
                    k.Prop("piece_chest_barrel|piece_chest_wood", new Vector3(1.9f, 0f, -1.7f));
                    break;
                case "forge":
                    k.Prop("piece_workbench", new Vector3(0, 0, -1.3f));
                    k.Prop("stone_pile", new Vector3(-1.8f, 0f, 0.8f), 20f);
                    k.Prop("wood_stack", new Vector3(1.7f, 0f, 0.8f), 340f);
                    break;
                case "charcoal":
                    k.Prop("charcoal_kiln|stone_pile", new Vector3(0, 0, -0.4f));
                    k.Prop("wood_stack", new Vector3(-1.8f, 0f, 1.6f), 10f);
                    k.Prop("wood_stack", new Vector3(1.8f, 0f, 1.6f), 350f);
                    break;
                case "bones":
                    k.Prop("piece_cauldron", new Vector3(0, 0, 0));
                    k.Prop("bone_stack|stone_pile", new Vector3(-1.8f, 0f, 0.8f), 30f);
                    k.Prop("bone_stack|stone_pile", new Vector3(1.7f, 0f, -1f), 200f);
                    k.Prop("piece_sharpstakes", new Vector3(-2f, 0f, -1.9f), 180f);
                    k.Prop("piece_sharpstakes", new Vector3(2f, 0f, 1.9f));
                    break;
                case "drill":
                    k.Prop("piece_TrainingDummy", new Vector3(-1.5f, 0f, -1.2f));
                    k.Prop("piece_TrainingDummy", new Vector3(1.5f, 0f, -1.2f));
                    k.Prop("piece_ArcheryTarget", new Vector3(0f, 0f, -2.1f));
                    break;
                case "rite":
                    // Uses the theme's pillar, else its corner piece, else its pole.
                    string post = t.Pillar ?? t.Corner ?? t.Pole;
                    // Six posts 60° apart on a 2.2 m circle; sine gives x and cosine gives z, so
                    // the first post stands at (0, 2.2) on +z.
                    for (int i = 0; i < 6; i++)
                    {
                        float ang = i * 60f * Mathf.Deg2Rad;
                        k.Post(post, new Vector3(Mathf.Sin(ang) * 2.2f, -0.05f, Mathf.Cos(ang) * 2.2f), 2f);
                    }
                    k.Prop(t.Brazier, new Vector3(0, 0, 0));
                    break;
            }
        }

        static void Trophy(BuildKit k)
        {
            Theme t = k.T;
            // Sunk 0.3 below ground with a height of 4.3, so its top sits at 4.0, where the
            // carving is placed.
            k.Post(t.BigPole, new Vector3(0, -0.3f, 0), 4.3f);
            k.Prop(t.Carving, new Vector3(0, 4f, 0));
            // Bone stacks at bearings 30°, 150° and 270° on a 1.5 m circle, each turned 30° past
            // its bearing (60, 180, 300).
            for (int i = 0; i < 3; i++)
            {
                float ang = (i * 120f + 30f) * Mathf.Deg2Rad;
                k.Prop("bone_stack|stone_pile", new Vector3(Mathf.Sin(ang) * 1.5f, 0, Mathf.Cos(ang) * 1.5f), i * 120 + 60);
            }
            for (int i = 0; i < 6; i++)
            {
                float deg = i * 60f;
                // Six stakes on a 2.4 m ring, each turned half a turn from its bearing.
                k.Prop("piece_sharpstakes", new Vector3(Mathf.Sin(deg * Mathf.Deg2Rad) * 2.4f, 0, Mathf.Cos(deg * Mathf.Deg2Rad) * 2.4f), deg + 180);
            }
        }

        static void Stockade(BuildKit k, BuildingDef b)
        {
            Theme t = k.T;
            float half = Buildings.Even(b.width);
            // An L of palisade: a back run along z = -1 across the full width, then the right side
            // from z = -1 to 1. Both start 0.4 below ground.
            k.Fill(t.Palisade, new Vector3(-half, 0, -1f), new Vector3(half, 0, -1f), -0.4f, 2f);
            k.Fill(t.Palisade, new Vector3(half, 0, -1f), new Vector3(half, 0, 1f), -0.4f, 2f);
            k.Prop("wood_stack", new Vector3(-half + 1.4f, 0, 0.2f), 5f);
        }

        /// <summary>
        /// Three walls around a bed: one at the back and one on each side, open to the front.
        /// </summary>
        static void Windbreak(BuildKit k, BuildingDef b)
        {
            Theme t = k.T;
            float half = Buildings.Even(b.width);
            int depth = Mathf.Max(1, b.depth);
            // The back wall stands at z = -depth; the side walls run from it forward to z = 0,
            // leaving the front open. The bed sits 1.4 in front of the back wall.
            k.Fill(t.Wall, new Vector3(-half, 0, -depth), new Vector3(half, 0, -depth), -0.05f, 2f);
            foreach (int side in new[] { -1, 1 })
                k.Fill(t.Wall, new Vector3(side * half, 0, -depth), new Vector3(side * half, 0, 0f), -0.05f, 2f);
            k.Prop(Bed, new Vector3(0, 0.05f, -depth + 1.4f));
            k.Prop("wood_stack", new Vector3(half - 1.2f, 0, -0.3f), 20f);
        }
    }
}
