using System;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Battlegrounds
{
    /// <summary>
    /// The battleground's ground, built once per field from the map's terrain
    /// definition. Heights come from a base (noise, rim and skirt), hills and
    /// ridges, and level plates (pads and ramps). Colours come from the biome
    /// colours of the game, paint strokes from its paint masks. The result is a
    /// mesh with a collider and the game's own terrain material.
    /// </summary>
    public static class BgTerrain
    {
        /// <summary>
        /// When Material is false, Go has a filter and a collider but no renderer.
        /// </summary>
        public class Built
        {
            public GameObject Go;
            public int Vertices;      // the mesh's vertex count
            public bool Material;     // the vanilla ground material has been found and dressed
        }

        /// <summary>
        /// Prepares the terrain definition: takes over the map's half extents, adds
        /// the point-mirrored twin of every mirrored shape, paint stroke and biome
        /// sector, clears the mirror flags and moves the level plates to the end so
        /// they are applied last.
        /// </summary>
        public static void Expand(BgMapDef m)
        {
            TerrainDef t = m.terrain;
            t.HalfW = m.HalfW;
            t.HalfD = m.HalfD;
            // A mirrored point is the original rotated by 180 degrees around the field's centre
            foreach (TerrainShape s in t.shapes.Where(sh => sh.mirror).ToList())
                t.shapes.Add(new TerrainShape
                {
                    kind = s.kind,
                    x = -s.x, z = -s.z, x2 = -s.x2, z2 = -s.z2,
                    r = s.r, h = s.h, w = s.w, d = s.d,
                    yaw = s.yaw + 180f, blend = s.blend, y = s.y
                });
            // ToList takes a snapshot of the originals first. Adding to t.paint while enumerating
            // it would throw, and the twins must not be twinned again.
            foreach (TerrainPaint p in t.paint.Where(p => p.mirror).ToList())
                t.paint.Add(Twin(p));
            foreach (TerrainPaint p in t.biomes.Where(p => p.mirror).ToList())
                t.biomes.Add(Twin(p));
            // Clearing the flags means a second Expand adds no further twins.
            foreach (TerrainShape s in t.shapes)
                s.mirror = false;
            foreach (TerrainPaint p in t.paint.Concat(t.biomes))
                p.mirror = false;
            // Level plates last
            t.shapes = t.shapes.Where(s => !Levels(s)).Concat(t.shapes.Where(Levels)).ToList();
        }

        /// <summary>
        /// The point-mirrored copy of a stroke: the point, the polyline and the
        /// angle rotated by 180 degrees.
        /// </summary>
        private static TerrainPaint Twin(TerrainPaint p)
        {
            return new TerrainPaint
            {
                paint = p.paint,
                x = -p.x, z = -p.z,
                r = p.r, w = p.w, d = p.d,
                yaw = p.yaw + 180f,
                pts = p.pts == null ? null : p.pts.Select(q => new[] { -q[0], -q[1] }).ToList(),
                soft = p.soft,
                strength = p.strength
            };
        }

        /// <summary>
        /// The ground height at a point: the base, with hills and ridges added and
        /// pads and ramps blended in over their blend distance. A plate without a
        /// fixed level takes the base height at its centre (plus its height for a pad).
        /// </summary>
        public static float Height(TerrainDef t, float x, float z)
        {
            float h = Base(t, x, z);
            // Order matters here. Hills and ridges add to h, while plates lerp h toward a level,
            // so the plates that Expand moves last flatten whatever lies under them.
            foreach (TerrainShape s in t.shapes)
            {
                if (s.kind == "hill")
                {
                    // The radius is floored at 0.5 to avoid dividing by zero. For example, with r
                    // = 10 and h = 4 at distance 5, Fall(0.5) = 0.5625 adds 2.25.
                    h += s.h * Fall(Mathf.Sqrt((x - s.x) * (x - s.x) + (z - s.z) * (z - s.z)) / Mathf.Max(0.5f, s.r));
                }
                else if (s.kind == "ridge")
                {
                    h += s.h * Fall(SegmentDistance(x, z, s.x, s.z, s.x2, s.z2) / Mathf.Max(0.5f, s.r));
                }
                else if (s.kind == "pad" || s.kind == "ramp")
                {
                    float out0 = PadOutside(s, x, z);
                    // Points at or beyond the blend distance outside the plate keep their height.
                    if (out0 >= s.blend) continue;
                    // NaN means no fixed level. The level is then taken from the base at the
                    // plate's centre, ignoring hills, so the plate is flat. A pad sits s.h above
                    // that level, and a ramp starts at it.
                    float y0 = float.IsNaN(s.y) ? Base(t, s.x, s.z) + (s.kind == "pad" ? s.h : 0f) : s.y;
                    float py = y0;
                    if (s.kind == "ramp")
                    {
                        // Along is measured from the centre, so +0.5 makes u run from 0 at the
                        // rear edge to 1 at the front. For example, with d = 10, along -5 gives 0
                        // and along +5 gives 1; beyond the edges u is clamped, so the ramp holds
                        // level.
                        float u = Along(s, x, z) / Mathf.Max(0.5f, s.d) + 0.5f;
                        py += s.h * Mathf.Clamp01(u);
                    }
                    // A is 1 on the plate and eases to 0 at the blend distance. For example, with
                    // blend 4 and out0 = 2, Smooth(0.5) = 0.5 gives halfway between terrain and
                    // plate.
                    float a = s.blend <= 0.01f ? 1f : Smooth(1f - out0 / s.blend);
                    h = Mathf.Lerp(h, py, a);
                }
            }
            return h;
        }

        /// <summary>
        /// The base height: symmetric noise, the rim inside the field's edge, and
        /// outside it the skirt's rise and noise.
        /// </summary>
        private static float Base(TerrainDef t, float x, float z)
        {
            float h = 0f;
            // Averaging the noise at (x,z) and (-x,-z) makes the base point-symmetric, matching
            // the mirrored shapes.
            if (t.noise > 0f)
                h += t.noise * 1.4f * 0.5f * (Noise(x / t.noiseScale, z / t.noiseScale)
                                            + Noise(-x / t.noiseScale, -z / t.noiseScale));
            float ex = t.HalfW - Mathf.Abs(x);
            float ez = t.HalfD - Mathf.Abs(z);
            // This is the distance to the nearest field edge; it is negative outside the field.
            float skirt = Mathf.Min(ex, ez);
            // The rim eases in over rimIn toward the edge and stays at full height across the
            // whole skirt.
            if (t.rim != 0 && skirt < t.rimIn)
                h += t.rim * Smooth(1f - Mathf.Clamp01(skirt / Mathf.Max(1f, t.rimIn)));
            if (skirt < 0f)
            {
                float depth = -skirt;
                // The rise is full at 0.6 of the skirt's width. For example, with skirt 20 it is
                // full 12 m past the edge.
                h += t.skirtRise * Smooth(Mathf.Clamp01(depth / Mathf.Max(1f, t.skirt * 0.6f)));
                // Skirt noise fades in over the first 20 m. The offsets keep it from lining up
                // with the base noise.
                h += t.skirtNoise * Mathf.Clamp01(depth / 20f)
                   * Noise(x / 23f + 7.1f, z / 23f - 3.3f);
            }
            return h;
        }

        /// <summary>
        /// The smallest and the largest height over the area [x1,x2] x [z1,z2],
        /// sampled on a grid of at most 1.5 m.
        /// </summary>
        public static void Range(TerrainDef t, float x1, float z1, float x2, float z2, out float lo, out float hi)
        {
            lo = float.MaxValue;
            hi = float.MinValue;
            // There is always at least one step and the spacing never exceeds 1.5 m, so lo and hi
            // are always set. For example, a 10 m side gives 7 steps and 8 samples, edges
            // included.
            int nx = Mathf.Max(1, Mathf.CeilToInt((x2 - x1) / 1.5f));
            int nz = Mathf.Max(1, Mathf.CeilToInt((z2 - z1) / 1.5f));
            for (int i = 0; i <= nx; i++)
            {
                for (int j = 0; j <= nz; j++)
                {
                    float hh = Height(t, Mathf.Lerp(x1, x2, i / (float)nx), Mathf.Lerp(z1, z2, j / (float)nz));
                    lo = Mathf.Min(lo, hh);
                    hi = Mathf.Max(hi, hh);
                }
            }
        }

        /// <summary>The smallest and the largest height along a segment, sampled about every metre.</summary>
        public static void LineRange(TerrainDef t, float x1, float z1, float x2, float z2, out float lo, out float hi)
        {
            lo = float.MaxValue;
            hi = float.MinValue;
            // The step count is the segment length rounded up, so samples are at most 1 m apart. A
            // zero-length segment samples its one point twice.
            int n = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt((x2 - x1) * (x2 - x1) + (z2 - z1) * (z2 - z1))));
            for (int i = 0; i <= n; i++)
            {
                float hh = Height(t, Mathf.Lerp(x1, x2, i / (float)n), Mathf.Lerp(z1, z2, i / (float)n));
                lo = Mathf.Min(lo, hh);
                hi = Mathf.Max(hi, hh);
            }
        }

        /// <summary>(1-d^2)^2 once inside the radius, zero outside - the hill's profile.</summary>
        private static float Fall(float d)
        {
            if (d >= 1f) return 0f;
            return (1f - d * d) * (1f - d * d);
        }

        /// <summary>t^2 * (3 - 2t), clamped to 0..1.</summary>
        private static float Smooth(float t)
        {
            return t <= 0f ? 0f : t >= 1f ? 1f : t * t * (3f - 2f * t);
        }

        /// <summary>
        /// The distance outside a plate: a circle of radius r, or - with a width and
        /// a depth - the rectangle rotated by the plate's yaw.
        /// </summary>
        private static float PadOutside(TerrainShape s, float x, float z)
        {
            float dx = x - s.x;
            float dz = z - s.z;
            // Without a positive width and depth the plate is a circle.
            if (s.w <= 0f || s.d <= 0f) return Mathf.Max(0f, Mathf.Sqrt(dx * dx + dz * dz) - s.r);
            // This turns the offset into the plate's own frame by undoing its yaw.
            float yaw = -s.yaw * Mathf.Deg2Rad;
            float fx = dx * Mathf.Cos(yaw) - dz * Mathf.Sin(yaw);
            float fz = dx * Mathf.Sin(yaw) + dz * Mathf.Cos(yaw);
            float ox = Mathf.Max(0f, Mathf.Abs(fx) - s.w / 2f);
            float oz = Mathf.Max(0f, Mathf.Abs(fz) - s.d / 2f);
            // The result is zero inside the rectangle, and otherwise the distance to its nearest
            // side or corner.
            return Mathf.Sqrt(ox * ox + oz * oz);
        }

        /// <summary>Whether a shape is a level plate (a pad or a ramp).</summary>
        private static bool Levels(TerrainShape s)
        {
            return s.kind == "pad" || s.kind == "ramp";
        }

        /// <summary>
        /// The distance along the shape's axis, turned by its yaw (Sin, Cos).
        /// </summary>
        private static float Along(TerrainShape s, float x, float z)
        {
            float yaw = -s.yaw * Mathf.Deg2Rad;
            // This equals fz in PadOutside: the offset along the depth axis, so a ramp climbs
            // across its d.
            return (x - s.x) * Mathf.Sin(yaw) + (z - s.z) * Mathf.Cos(yaw);
        }

        private static float SegmentDistance(float x, float z, float x1, float z1, float x2, float z2)
        {
            float dx = x2 - x1;
            float dz = z2 - z1;
            float len2 = dx * dx + dz * dz;
            // A segment shorter than 0.01 m is treated as the point (x1,z1). Clamping t makes the
            // ends act as round caps.
            float t = len2 < 0.0001f ? 0f : Mathf.Clamp01(((x - x1) * dx + (z - z1) * dz) / len2);
            float cx = x1 + dx * t - x;
            float cz = z1 + dz * t - z;
            return Mathf.Sqrt(cx * cx + cz * cz);
        }

        /// <summary>
        /// Hashed value noise (about -1..1): the hash of the cell's corners,
        /// smoothstep interpolation, and two octaves weighted 0.7 and 0.3.
        /// </summary>
        private static float Noise(float x, float z)
        {
            int xf = Mathf.FloorToInt(x);
            int zf = Mathf.FloorToInt(z);
            float xi = x - xf, zi = z - zf;
            float xs = xi * xi * (3f - 2f * xi);
            float zs = zi * zi * (3f - 2f * zi);
            float a = Hash(xf, zf), b = Hash(xf + 1, zf), c = Hash(xf, zf + 1), d = Hash(xf + 1, zf + 1);
            float v = Mathf.Lerp(Mathf.Lerp(a, b, xs), Mathf.Lerp(c, d, xs), zs);
            // The second octave runs at about twice the frequency, and the offsets keep its
            // lattice off the first one's.
            x = x * 2.03f + 17.3f;
            z = z * 2.03f - 9.1f;
            xf = Mathf.FloorToInt(x);
            zf = Mathf.FloorToInt(z);
            xi = x - xf;
            zi = z - zf;
            xs = xi * xi * (3f - 2f * xi);
            zs = zi * zi * (3f - 2f * zi);
            float e = Hash(xf, zf), f = Hash(xf + 1, zf), g = Hash(xf, zf + 1), hh = Hash(xf + 1, zf + 1);
            float v2 = Mathf.Lerp(Mathf.Lerp(e, f, xs), Mathf.Lerp(g, hh, xs), zs);
            return v * 0.7f + v2 * 0.3f;
        }

        private static float Hash(int x, int z)
        {
            int n = x * 374761393 + z * 668265263;
            // The uint cast makes the shift logical, so the sign bit does not smear. Overflow
            // wraps in the default unchecked context.
            n = (n ^ (int)((uint)n >> 13)) * 1274126177;
            // The low 24 bits scaled this way span about -1 to 1.
            return ((n ^ (int)((uint)n >> 16)) & 0x00ffffff) / 8388607f - 1f;
        }

        /// <summary>
        /// How much of the stroke covers a point: the full strength over the area,
        /// falling to zero over the soft width outside it. A polyline's area is the
        /// path widened by half its width.
        /// </summary>
        private static float Cover(TerrainPaint p, float x, float z)
        {
            float d;
            if (p.pts != null && p.pts.Count >= 2)
            {
                d = float.MaxValue;
                for (int i = 0; i + 1 < p.pts.Count; i++)
                    d = Mathf.Min(d, SegmentDistance(x, z, p.pts[i][0], p.pts[i][1],
                        p.pts[i + 1][0], p.pts[i + 1][1]));
                // A polyline covers the path widened by half its width. With fewer than two points
                // the stroke is treated as a rectangle or circle.
                d -= p.w / 2f;
            }
            else if (p.w > 0f && p.d > 0f)
            {
                // A rectangle, rotated like a plate
                d = PadOutside(new TerrainShape { x = p.x, z = p.z, w = p.w, d = p.d, yaw = p.yaw }, x, z);
            }
            else d = Mathf.Sqrt((x - p.x) * (x - p.x) + (z - p.z) * (z - p.z)) - p.r;
            if (d <= 0f) return p.strength;
            // A soft width of 0.01 or less gives a hard edge. For example, with soft 4 and d = 2
            // the cover is half the strength.
            return p.soft <= 0.01f ? 0f : p.strength * Smooth(1f - d / p.soft);
        }

        /// <summary>
        /// The named paints - the game's own paint masks; an unknown name is dirt.
        /// </summary>
        private static Color PaintColor(string paint)
        {
            // Matching is case-insensitive, and null is read as an empty name, which gives dirt.
            switch ((paint ?? "").ToLowerInvariant())
            {
                case "cultivated": return Heightmap.m_paintMaskCultivated;
                case "paved": return Heightmap.m_paintMaskPaved;
                case "none": return Heightmap.m_paintMaskNothing;
                default: return Heightmap.m_paintMaskDirt;
            }
        }
        // The cached vanilla ground material
        private static Material _material;

        /// <summary>
        /// A biome's vanilla colour, by its name; a name that is not a biome falls
        /// back to Meadows.
        /// </summary>
        private static Color32 BiomeColor(string name)
        {
            try
            {
                // The parse is case-insensitive. Null means Meadows, and an empty or unknown name
                // throws ArgumentException.
                return Heightmap.GetBiomeColor((Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), name ?? "Meadows", true));
            }
            catch (ArgumentException)
            {
                return Heightmap.GetBiomeColor(Heightmap.Biome.Meadows);
            }
        }

        /// <summary>
        /// The vanilla ground material: taken from the zone prefab's heightmap or,
        /// failing that, from any loaded heightmap; kept once found.
        /// </summary>
        private static Material TerrainMaterial()
        {
            // A failed lookup stores null, so the next call searches again.
            if (_material != null) return _material;
            Heightmap h = ZoneSystem.instance != null && ZoneSystem.instance.m_zonePrefab != null
                ? ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>(true) : null;
            if (h == null || h.m_material == null)
                h = Heightmap.GetAllHeightmaps().FirstOrDefault(x => x != null && x.m_material != null);
            Material m = h != null ? h.m_material : null;
            _material = m;
            return m;
        }

        /// <summary>
        /// Builds the ground under the given root: a grid mesh over the field and its
        /// skirt with heights, vertex colours from the biomes and a paint mask texture,
        /// a mesh collider, and the vanilla ground material when it can be found.
        /// </summary>
        public static Built Build(BgMapDef m, Transform root, int layer)
        {
            TerrainDef t = m.terrain;
            // The cell is at least 1 m.
            float cell = Mathf.Max(1f, t.cell);
            float sx = m.HalfW + t.skirt;
            float sz = m.HalfD + t.skirt;
            // Grow the cell until the vertex count stays under the 16-bit index limit
            int nx = Mathf.CeilToInt(sx * 2f / cell), nz = Mathf.CeilToInt(sz * 2f / cell);
            // 65000 keeps the vertex count under the 65535 limit of 16-bit indices. For example,
            // sx = sz = 220 needs the cell grown from 1 m to about 1.95 m: 227 x 227 = 51529
            // vertices.
            while ((nx + 1) * (nz + 1) > 65000)
            {
                cell *= 1.25f;
                nx = Mathf.CeilToInt(sx * 2f / cell);
                nz = Mathf.CeilToInt(sz * 2f / cell);
            }
            // The spacing is recomputed so the grid spans exactly -sx..sx. It never exceeds cell.
            float cx = sx * 2f / nx, cz = sz * 2f / nz, ox = -sx, oz = -sz;
            int vw = nx + 1, vhz = nz + 1;
            var verts = new Vector3[vw * vhz];
            var cols = new Color32[vw * vhz];
            var uvs = new Vector2[vw * vhz];
            var mask = new Color[vw * vhz];
            Color32 biome = BiomeColor(t.biome);
            Color32 high = BiomeColor(t.highBiome);
            Color32[] sectorColors = t.biomes.Select(b => BiomeColor(b.paint)).ToArray();
            Color[] paints = t.paint.Select(p => PaintColor(p.paint)).ToArray();
            for (int j = 0; j < vhz; j++)
            {
                for (int i = 0; i < vw; i++)
                {
                    float x = ox + i * cx, z = oz + j * cz;
                    float h = Height(t, x, z);
                    int idx = j * vw + i;
                    verts[idx] = new Vector3(x, h, z);
                    // UVs run 0..1, giving one mask texel per vertex.
                    uvs[idx] = new Vector2(i / (float)nx, j / (float)nz);
                    // The base biome first, then every sector's, then the high biome
                    // blended in above its height
                    Color c = biome;
                    for (int s = 0; s < t.biomes.Count; s++)
                    {
                        float a = Cover(t.biomes[s], x, z);
                        // Color.Lerp clamps, so a strength above 1 acts as 1. Later sectors paint
                        // over earlier ones.
                        if (a > 0f) c = Color.Lerp(c, sectorColors[s], a);
                    }
                    // The high biome fades in from 3 m below highAbove to 3 m above it.
                    if (h > t.highAbove - 3f)
                        c = Color.Lerp(c, high, Smooth((h - (t.highAbove - 3f)) / 6f));
                    cols[idx] = c;
                    Color pm = Heightmap.m_paintMaskNothing;
                    for (int p = 0; p < t.paint.Count; p++)
                    {
                        float a = Cover(t.paint[p], x, z);
                        if (a > 0f) pm = Color.Lerp(pm, paints[p], Mathf.Clamp01(a));
                    }
                    // The alpha is forced to 1 whatever the mask colours hold.
                    pm.a = 1f;
                    mask[idx] = pm;
                }
            }
            var tris = new int[nx * nz * 6];
            int ti = 0;
            for (int j = 0; j < nz; j++)
            {
                for (int i = 0; i < nx; i++)
                {
                    int p0 = j * vw + i, p1 = p0 + 1, p2 = p0 + vw, p3 = p2 + 1;
                    // The winding is clockwise seen from above, so the faces point up.
                    tris[ti++] = p0; tris[ti++] = p2; tris[ti++] = p1;
                    tris[ti++] = p1; tris[ti++] = p2; tris[ti++] = p3;
                }
            }
            var mesh = new Mesh { name = "ValheimMMO_BgTerrain_" + m.id };
            mesh.vertices = verts;
            mesh.colors32 = cols;
            mesh.uv = uvs;
            mesh.triangles = tris;
            // Normals and tangents need the triangles, so they come after them.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            var go = new GameObject("terrain") { layer = layer };
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The collider uses the same mesh, so the ground is walkable exactly where it is
            // drawn.
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            var built = new Built { Go = go, Vertices = verts.Length };
            Material landMat = TerrainMaterial();
            if (landMat != null)
            {
                // The texture has no mipmaps and is one texel per vertex. Clamp keeps edge texels
                // from wrapping to the opposite side.
                var paintTex = new Texture2D(vw, vhz, TextureFormat.RGBA32, false) { name = "ValheimMMO_BgTerrainPaint" };
                paintTex.wrapMode = TextureWrapMode.Clamp;
                paintTex.SetPixels(mask);
                paintTex.Apply(false);
                // A copy is made so the shared vanilla material is left unchanged.
                var mat = new Material(landMat);
                mat.SetTexture("_ClearedMaskTex", paintTex);
                mat.SetFloatArray("_depth", new float[] { 0f, 0f, 0f, 0f });
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.receiveShadows = true;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                // Keep the ground visible at any distance
                var mpb = new MaterialPropertyBlock();
                mr.GetPropertyBlock(mpb);
                mpb.SetFloat("_LodHideDistance", 100000f);
                mr.SetPropertyBlock(mpb);
                built.Material = true;
            }
            else Plugin.Log.LogWarning("Battlegrounds: the terrain material wasn't found; the ground is invisible");
            return built;
        }
    }
}
