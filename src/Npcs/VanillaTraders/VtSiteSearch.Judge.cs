using UnityEngine;

namespace ValheimMMO.Npcs.VanillaTraders
{
    // The judging half of the site search: one grid point against the rules, in Rule order.
    internal sealed partial class VtSiteSearch
    {
        /// <summary>Land ends inside this radius of the world's centre.</summary>
        const float WorldEdge = 10000f;

        /// <summary>
        /// The nearest tier whose limits the point meets, with the height to stand at, or -1 and
        /// the first rule it breaks. Tiers 0 and 1 use a kind's strict limits, 2 and 3 its loose
        /// ones, each only up to its TierMax; a bog trader's row of Table judges a pad over water.
        /// </summary>
        int Judge(float x, float z, float d, bool fill, out Rule rule, out float y)
        {
            y = 0f;
            rule = Rule.WorldEdge;
            if (x * x + z * z > WorldEdge * WorldEdge) return -1;
            WorldGenerator gen = WorldGenerator.instance;
            rule = Rule.Biome;
            if (gen.GetBiome(x, z) != Kind.Biome) return -1;
            rule = Rule.Camp;
            foreach (var c in _camps)
                if ((c.Key.x - x) * (c.Key.x - x) + (c.Key.z - z) * (c.Key.z - z) < c.Value * c.Value) return -1;
            rule = Rule.Location;
            if (NearLocation(x, z)) return -1;
            rule = Rule.TraderSpot;
            foreach (Vector3 s in _spots)
                if ((s.x - x) * (s.x - x) + (s.z - z) * (s.z - z) < VanillaTraderServer.Apart * VanillaTraderServer.Apart) return -1;
            for (int i = 0; i < All; i++) _h[i] = gen.GetHeight(x + Offsets[i].x, z + Offsets[i].y);
            var at = new Vector3(x, _h[0], z);
            rule = Rule.PvpOrPuzzle;
            if (Pvp.PvpZones.ForcedAt(at) || Puzzles.PuzzleWorld.At(at) != null) return -1;
            // Land too small to hold a camp.
            rule = Rule.Islet;
            if (!fill) return -1;

            for (int tier = 0; tier < TierMax.Length; tier++)
            {
                if (d > TierMax[tier]) continue;
                if (Meets(Table[Bog ? 1 : 0, tier < 2 ? 0 : 1], out rule, out y)) return tier;
            }
            return -1;
        }

        // The sampled heights in _h against one row of limits.
        bool Meets(Limits l, out Rule rule, out float y)
        {
            if (Bog)
            {
                // A pad: its mean height above the water, how much of it is wet, and how deep.
                float sum = 0f, low = float.MaxValue;
                int wet = 0;
                for (int i = 0; i < Pad; i++)
                {
                    float above = _h[i] - _water;
                    sum += above;
                    if (above < 0f) wet++;
                    if (above < low) low = above;
                }
                float mean = sum / Pad;
                y = _water + Mathf.Max(0f, mean);
                rule = Rule.DeepWater;
                if (low < l.Deep) return false;
                rule = Rule.Water;
                if (low < l.Shallow || mean < l.PadMean || wet > l.PadWet * Pad) return false;
            }
            else
            {
                // Dry ground at the centre, and no more than Shore of the samples under water.
                y = _h[0];
                int wet = 0;
                for (int i = 0; i < All; i++) if (_h[i] < _water) wet++;
                rule = Rule.Water;
                if (_h[0] < _water + l.Land || wet > l.Shore * All) return false;
            }

            // A plane fitted through the Near samples: its slope, and how far the ground strays
            // from it.
            float h0 = 0f;
            for (int i = 0; i < Near; i++) h0 += _h[i];
            h0 /= Near;
            float sx = 0f, sz = 0f;
            for (int i = 0; i < Near; i++) { sx += Offsets[i].x * (_h[i] - h0); sz += Offsets[i].y * (_h[i] - h0); }
            float gx = sx / SumXX, gz = sz / SumZZ;
            rule = Rule.Slope;
            if (Mathf.Sqrt(gx * gx + gz * gz) > l.Slope) return false;
            float bump = 0f;
            for (int i = 0; i < Near; i++)
                bump = Mathf.Max(bump, Mathf.Abs(_h[i] - (h0 + gx * Offsets[i].x + gz * Offsets[i].y)));
            rule = Rule.Bumps;
            if (bump > l.Bumps) return false;
            // The whole patch out to Step: the highest and lowest sample apart.
            float min = float.MaxValue, max = float.MinValue;
            for (int i = 0; i < All; i++) { min = Mathf.Min(min, _h[i]); max = Mathf.Max(max, _h[i]); }
            rule = Rule.Cliff;
            if (max - min > l.Cliff) return false;
            rule = Rule.WorldEdge;
            return true;
        }
    }
}
