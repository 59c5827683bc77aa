using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Territory;

namespace ValheimMMO.World
{
    /// <summary>
    /// Territory recovery: measures, digs and undoes terrain edits with the server's own authority
    /// (see <see cref="Reset"/>). Writing the compiler's data requires ZDO ownership, which is taken before each write.
    /// </summary>
    public static class TerrainRestore
    {
        /// <summary>
        /// Compilers are matched by the stable hash of this prefab name, not by the name itself.
        /// </summary>
        private const string Prefab = "_TerrainCompiler";
        /// <summary>Server ZoneSystem.ZoneSize — the grid the client's TerrainOp places vertices on.</summary>
        private const float ZoneSize = 64f;

        /// <summary>Grid cells of this compiler's data that lie inside the circle and inside the zone.</summary>
        private static IEnumerable<int> Cells(Vector3 c, int pitch, Vector3 centre, float radius)
        {
            // Worked example: pitch 65 gives m 64, scale 1 m and half 32, so vertex i lies at c.x
            // + (i − 32), which spans ±32 m around the compiler at its zone's centre.
            int m = pitch - 1;
            float scale = ZoneSize / m;
            int half = m / 2;
            // Bounds are clamped to 0..m, so the loop never yields a vertex outside this
            // compiler's grid, however large the radius.
            int i0 = Mathf.Max(0, Mathf.FloorToInt((centre.x - radius - c.x) / scale) + half);
            int i1 = Mathf.Min(m, Mathf.CeilToInt((centre.x + radius - c.x) / scale) + half);
            int j0 = Mathf.Max(0, Mathf.FloorToInt((centre.z - radius - c.z) / scale) + half);
            int j1 = Mathf.Min(m, Mathf.CeilToInt((centre.z + radius - c.z) / scale) + half);
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    float x = c.x + (i - half) * scale, z = c.z + (j - half) * scale;
                    // Compares squared distances, so the circle test needs no square root. A
                    // vertex exactly on the rim counts.
                    if ((x - centre.x) * (x - centre.x) + (z - centre.z) * (z - centre.z) <= radius * radius)
                        yield return j * pitch + i;
                }
        }

        /// <summary>
        /// This buffer is reused by every search. Its contents are valid only until the next call
        /// to Compilers.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();

        /// <summary>Terrain compilers near a point, whoever owns them, sorted out per compiler later. Clears and
        /// fills the shared buffer; callers read the result before anything else searches.</summary>
        private static List<ZDO> Compilers(Vector3 centre, float radius)
        {
            // Each call gets a fresh list, so a caller can keep its result after the next search
            // clears Found.
            var list = new List<ZDO>();
            if (ZDOMan.instance == null) return list;
            int hash = Prefab.GetStableHashCode();
            Found.Clear();
            // Searches the sectors around the zone holding the centre, wide enough to cover the radius.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre),
                new SimulationDistance(Mathf.CeilToInt(radius / ZoneSize) + 1, 0, false), Found, null);
            foreach (ZDO z in Found)
            {
                if (z.GetPrefab() != hash) continue;
                Vector3 zp = z.GetPosition();
                // A compiler's grid reaches half a zone each way from its position. It can only
                // touch the circle if it lies within half a zone plus the radius on both axes.
                if (Mathf.Abs(zp.x - centre.x) > ZoneSize / 2 + radius || Mathf.Abs(zp.z - centre.z) > ZoneSize / 2 + radius) continue;
                list.Add(z);
            }
            return list;
        }

        public struct Edits
        {
            public int Height, Paint, Compilers, Protected;
            public float MaxDelta;
            /// <summary>Protected counts edited vertices left untouched because a ward contains them — the count is
            /// of corruption NOT repaired, not of failure.</summary>
            public override string ToString() =>
                $"{Height} raised/dug vertices (max {MaxDelta:0.00} m), {Paint} painted, {Compilers} compilers" +
                (Protected > 0 ? $", {Protected} edited vertices inside wards left alone" : "");
        }

        /// <summary>
        /// Counts the client's edits inside `radius` of `centre`: height-modified vertices with a non-zero level
        /// or smoothing, and painted cells.
        /// </summary>
        /// <remarks>
        /// Finds compilers whose zone overlaps the circle, not just the one holding `centre`: territory raised
        /// near a boundary pushes into the neighbouring zone, and counting one zone would prove it "clean"
        /// while the wall the owner can see stands.
        /// </remarks>
        public static Edits Measure(Vector3 centre, float radius)
        {
            var e = new Edits();
            foreach (ZDO z in Compilers(centre, radius))
            {
                byte[] data = z.GetByteArray(ZDOVars.s_TCData, null);
                if (data == null) continue;
                TerrainCells t;
                // Unreadable data is skipped silently and is not counted in Compilers.
                try { t = TerrainCodec.Decode(data); } catch (Exception) { continue; }
                e.Compilers++;
                foreach (int i in Cells(z.GetPosition(), t.Pitch, centre, radius))
                {
                    // A vertex index past the decoded arrays is skipped rather than read.
                    if (i >= t.ModH.Length) continue;
                    // The reported offset is |Level + Smooth|. For example, level −2 and smooth
                    // 0.5 give 1.5 m.
                    float d = t.ModH[i] ? Mathf.Abs(t.Level[i] + t.Smooth[i]) : 0f;
                    if (t.ModH[i] && (t.Level[i] != 0 || t.Smooth[i] != 0)) e.Height++;
                    if (d > e.MaxDelta) e.MaxDelta = d;
                    if (i < t.ModP.Length && t.ModP[i]) e.Paint++;
                }
            }
            return e;
        }

        /// <summary>
        /// Lowers the ground by `depth` within `radius` of `centre`. If the zone holding the centre has no terrain
        /// compiler yet, an empty one is spawned first.
        /// </summary>
        public static Edits Dig(Vector3 centre, float radius, float depth)
        {
            int hash = Prefab.GetStableHashCode();
            Vector2s zone = ZoneSystem.GetZone(centre);
            Vector3 zc = ZoneSystem.GetZonePos(zone);
            // Compilers sit at their zone's position, so anything within 1 m of it is taken as
            // this zone's compiler.
            bool has = Compilers(centre, radius).Exists(z => Mathf.Abs(z.GetPosition().x - zc.x) < 1 && Mathf.Abs(z.GetPosition().z - zc.z) < 1);
            if (!has)
            {
                ZDO zc0 = ResourceRefresh.Spawn(hash, zc, Quaternion.identity, Vector3.zero)
                    ?? throw new InvalidOperationException("no terrain compiler prefab");
                // 65 vertices per side gives 64 one-metre cells across the 64 m zone.
                zc0.Set(ZDOVars.s_TCData, TerrainCodec.Encode(TerrainCells.Empty(65)));
            }
            var e = new Edits();
            // The search runs again after the spawn rather than reusing the earlier result.
            foreach (ZDO z in Compilers(centre, radius))
            {
                byte[] data = z.GetByteArray(ZDOVars.s_TCData, null);
                if (data == null) continue;
                TerrainCells t = TerrainCodec.Decode(data);
                e.Compilers++;
                foreach (int i in Cells(z.GetPosition(), t.Pitch, centre, radius))
                { if (i >= t.ModH.Length) continue; t.ModH[i] = true; t.Level[i] -= depth; e.Height++; }
                t.Operations++;
                z.SetOwner(ZDOMan.GetSessionID());
                z.Set(ZDOVars.s_TCData, TerrainCodec.Encode(t));
            }
            // Reports the requested depth, not the total offset a vertex ends up with.
            e.MaxDelta = depth;
            return e;
        }

        /// <summary>Returns raised/lowered vertices and painted cells to their original state within `radius`,
        /// stopping inside any ward whose area contains them.</summary>
        public static Edits Reset(Vector3 centre, float radius)
        {
            var e = new Edits();
            foreach (ZDO z in Compilers(centre, radius))
            {
                byte[] data = z.GetByteArray(ZDOVars.s_TCData, null);
                if (data == null) continue;
                TerrainCells t;
                try { t = TerrainCodec.Decode(data); }
                catch (Exception ex) { Plugin.Log.LogWarning($"Terrain restore: unreadable compiler data: {ex.Message}"); continue; }
                e.Compilers++;
                bool dirty = false;
                Vector3 zp = z.GetPosition();
                // When this returns null, no cell of this compiler is treated as warded.
                var inWard = Territory.WardTerrain.CellTest(zp.x, zp.z, t.Pitch);
                foreach (int i in Cells(zp, t.Pitch, centre, radius))
                {
                    // Warded cells keep both height and paint. They are only counted when edited.
                    if (inWard != null && i < t.ModH.Length && inWard(i)) { if (t.Edited(i)) e.Protected++; continue; }
                    if (i < t.ModH.Length && t.ModH[i])
                    {
                        // Every flagged vertex is cleared, but only those with a non-zero offset
                        // are counted.
                        if (t.Level[i] != 0 || t.Smooth[i] != 0) e.Height++;
                        e.MaxDelta = Mathf.Max(e.MaxDelta, Mathf.Abs(t.Level[i] + t.Smooth[i]));
                        t.ModH[i] = false; t.Level[i] = 0f; t.Smooth[i] = 0f; dirty = true;
                    }
                    if (i < t.ModP.Length && t.ModP[i]) { e.Paint++; t.ModP[i] = false; dirty = true; }
                }
                // Compilers with nothing to undo are neither rewritten nor taken over.
                if (dirty)
                {
                    t.Operations++;
                    z.SetOwner(ZDOMan.GetSessionID());
                    z.Set(ZDOVars.s_TCData, TerrainCodec.Encode(t));
                }
            }
            return e;
        }
    }
}
