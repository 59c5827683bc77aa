using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Server;
using ValheimMMO.Territory;
using ValheimMMO.World;

namespace ValheimMMO.World
{
    /// <summary>
    /// Makes at most one "_TerrainCompiler" (the game's own terrain store) live in each zone:
    /// every copy's data is the complete zone, and the copy with the most edits is kept while
    /// the others are destroyed, after their edits inside wards are merged into the kept one.
    /// </summary>
    public static class TerrainDedupe
    {
        private const string Prefab = "_TerrainCompiler";

        /// <summary>
        /// Seconds between sweeps. The first sweep comes at 20 s of game time at the earliest.
        /// </summary>
        private const float Every = 60f;

        private static ZdoSet _compilers;

        private static readonly List<ZDO> Found = new List<ZDO>();

        private static float _next = 20f;

        /// <summary>How many copies this boot has removed, for /diag check.</summary>
        public static int Removed
        {
            get;
            private set;
        }

        /// <summary>How many copies the last sweep found alive, for /diag check.</summary>
        public static int LastScanned
        {
            get;
            private set;
        }

        /// <summary>Called regularly on the server; sweeps once a minute when the index of
        /// compilers is ready.</summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null
                || ZoneSystem.instance == null)
            {
                return;
            }

            if (_compilers == null)
            {
                // The index is registered once and reused on every sweep.
                _compilers = WorldIndex.Track("terrainCompilers", Prefab.GetStableHashCode());
            }

            if (Time.time < _next || !_compilers.Ready)
            {
                return;
            }

            // The next sweep is scheduled before this one runs, so a sweep that throws still waits
            // a full minute.
            _next = Time.time + Every;
            _compilers.Live(Found);
            LastScanned = Found.Count;
            Dedupe(Found);
        }

        /// <summary>Copies the edits inside wards that only a duplicate has into the kept compiler
        /// before the duplicate is destroyed.</summary>
        private static void MergeProtected(ZDO keep, ZDO extra)
        {
            try
            {
                byte[] keepData = keep.GetByteArray(ZDOVars.s_TCData);
                byte[] extraData = extra.GetByteArray(ZDOVars.s_TCData);
                if (keepData == null || extraData == null)
                {
                    return;
                }

                Vector3 at = keep.GetPosition();
                TerrainCells cells = TerrainCodec.Decode(keepData);
                TerrainCells gone = TerrainCodec.Decode(extraData);
                // Cells are merged only when both copies have the same number of vertices.
                if (cells.Count != gone.Count)
                {
                    return;
                }

                // Without a cell test nothing is merged.
                var inside = WardTerrain.CellTest(at.x, at.z, cells.Pitch);
                if (inside == null)
                {
                    return;
                }

                int copied = 0;
                for (int i = 0; i < cells.Count; i++)
                {
                    // Copies only where the kept compiler has no edit, so its own edits are never
                    // overwritten.
                    if (inside(i) && gone.Edited(i) && !cells.Edited(i))
                    {
                        cells.CopyCell(gone, i);
                        copied++;
                    }
                }

                if (copied == 0)
                {
                    return;
                }

                keep.SetOwner(ZDOMan.GetSessionID());
                keep.Set(ZDOVars.s_TCData, TerrainCodec.Encode(cells));
                Plugin.Log.LogInfo($"Terrain: {copied} edited vertices inside wards moved from a duplicate compiler into the kept one");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Terrain: could not merge a duplicate compiler's ward edits: " + e.Message);
            }
        }

        /// <summary>Keeps the most edited live compiler of every duplicated zone.</summary>
        public static int Dedupe(List<ZDO> compilers)
        {
            int removed = 0;

            // The same ZDO listed twice is counted once. Only zones left with more than one
            // compiler go on.
            foreach (IGrouping<Vector2s, ZDO> zone in compilers
                         .Where(z => z != null && z.IsValid())
                         .GroupBy(z => z.m_uid)
                         .Select(g => g.First())
                         .GroupBy(z => ZoneSystem.GetZone(z.GetPosition()))
                         .Where(g => g.Count() > 1))
            {
                // Most edits first, with ties going to the lowest ID so every sweep keeps the same
                // one. Unreadable data (-1) sorts last.
                List<ZDO> onTheZone = zone.OrderByDescending(Operations).ThenBy(z => z.m_uid.ID).ToList();
                ZDO keep = onTheZone[0];

                foreach (ZDO gone in onTheZone.Skip(1))
                {
                    if (gone.m_uid == keep.m_uid || (object)gone == (object)keep)
                    {
                        continue;
                    }

                    Plugin.Log.LogWarning($"Terrain: zone {zone.Key} had {onTheZone.Count} terrain compilers; " +
                                          $"removed one with {Operations(gone)} edits " +
                                          $"(made by {gone.m_uid.UserID}), kept the one with {Operations(keep)} (made by {keep.m_uid.UserID})");
                    // Runs before the destroy because it reads the duplicate's data.
                    MergeProtected(keep, gone);

                    gone.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(gone);
                    removed++;
                }
            }

            Removed += removed;
            return removed;
        }

        /// <summary>For /diag check: what the zone's compilers are and who has the edits.</summary>
        public static object Duplicates()
        {
            var all = new List<ZDO>();
            int next = 0;
            // Loops until the iterator reports it has gone through every ZDO.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Prefab, all, ref next))
            {
            }

            return new
            {
                found = all.Count, removedThisBoot = Removed, zones = all.GroupBy(z => ZoneSystem.GetZone(z.GetPosition()))
                                    .Where(g => g.Count() > 1)
                                    .Select(g => new
                                    {
                                        zone = g.Key.ToString(), count = g.Count(), operations = g.Select(Operations).ToArray(),
                                        owners = g.Select(z => z.m_uid.UserID).Distinct().ToArray()
                                    }).ToArray()
            };
        }

        /// <summary>
        /// Same reading as TerrainCodec.Operations: the second int of the decompressed data, or -1.
        /// </summary>
        private static int Operations(ZDO z)
        {
            try
            {
                byte[] bytes = z.GetByteArray(ZDOVars.s_TCData);
                if (bytes == null)
                {
                    return -1;
                }

                var pg = new ZPackage(Utils.Decompress(bytes));
                pg.ReadInt();
                return pg.ReadInt();
            }
            catch
            {
                return -1;
            }
        }
    }
}
