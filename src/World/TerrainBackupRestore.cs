/*
 * Restores a zone's terrain edits from a world save folder into the running server world. Run
 * checks the arguments, reads the backup's objects near the spot through WorldBackupReader, and
 * groups its terrain compilers by zone. For each zone whose centre lies within the radius, it
 * compares the best backup edit count with the best live compiler in that sector, then overwrites
 * the live data or makes a new compiler on a real run. It also counts backup pieces that have a
 * creator but no longer stand at their rounded position, using the keys PiecesNear builds from the
 * live world. A real run needs confirm to equal the world's name, and saves the world afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Server;
using ValheimMMO.Territory;
using ValheimMMO.World;

namespace ValheimMMO.World
{
    /// <summary>
    /// Brings a zone's terrain edits back from a world save folder: for every zone around a spot,
    /// the backup's most edited "_TerrainCompiler" replaces the live one when it holds more edits,
    /// or is made again when the zone has none. A dry run (the default) only reports what it would do.
    /// </summary>
    public static class TerrainBackupRestore
    {
        /// <summary>
        /// Stable hash of the compiler prefab name, matched against both the backup objects' Prefab
        /// and the live ZDOs' GetPrefab.
        /// </summary>
        private static readonly int Prefab = StringExtensionMethods.GetStableHashCode(TerrainCodec.Prefab);

        /// <summary>
        /// Reflective access to ZDOMan's private per-sector object lists, read by CompilersIn.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> BySector =
            AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");

        public static object Run(JObject args)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            {
                throw new InvalidOperationException("no world running");
            }

            string folder = (string)args["backup"];
            if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder))
            {
                throw new ArgumentException("backup: a world save folder that exists");
            }

            // x and z are required; when either is missing, the exception carries only its name.
            float x = (float?)args["x"] ?? throw new ArgumentException("x");
            float z = (float?)args["z"] ?? throw new ArgumentException("z");
            // Defaults to 96 and is clamped, so 1000 becomes 512 and 0 becomes 1.
            float radius = Mathf.Clamp((float?)args["radius"] ?? 96f, 1f, 512f);
            // Anything but an explicit false, including a missing value, keeps the call a dry run.
            bool dryRun = (bool?)args["dryRun"] != false;
            string world = ZNet.World?.m_name ?? "";
            if (!dryRun && (string)args["confirm"] != world)
            {
                throw new ArgumentException("confirm: \"" + world + "\" for a real run");
            }

            // The extra 64 gathers compilers whose own position lies beyond the radius while their
            // zone's centre, which the filter below tests, still lies inside it.
            List<WorldBackupReader.Obj> backup = WorldBackupReader.Near(folder, x, z, radius + 64f);

            var zones = new List<object>();
            int replaced = 0;
            int created = 0;
            foreach (IGrouping<Vector2s, WorldBackupReader.Obj> g in backup
                         .Where(o => o.Prefab == Prefab && o.Bytes != null && o.Bytes.ContainsKey(ZDOVars.s_TCData))
                         .GroupBy(o => ZoneSystem.GetZone(new Vector3(o.X, 0f, o.Z))))
            {
                Vector3 zpos = ZoneSystem.GetZonePos(g.Key);
                // Squared distance from the zone centre; with radius 96, a centre 100 units away
                // is skipped.
                if ((zpos.x - x) * (zpos.x - x) + (zpos.z - z) * (zpos.z - z) > radius * radius)
                {
                    continue;
                }

                // a zone can carry two compilers in the save; the one with the most edits is used
                WorldBackupReader.Obj keep = g.OrderByDescending(o => TerrainGuardRules.Operations(o.Bytes[ZDOVars.s_TCData])).First();
                byte[] data = keep.Bytes[ZDOVars.s_TCData];
                int ops = TerrainGuardRules.Operations(data);

                // Live compilers are looked up only in the sector that holds the kept backup
                // compiler's position.
                List<ZDO> compilers = CompilersIn(new Vector3(keep.X, 0f, keep.Z));
                ZDO current = compilers.OrderByDescending(c => TerrainGuardRules.Operations(c.GetByteArray(ZDOVars.s_TCData, null))).FirstOrDefault();
                // -1 stands for no live compiler, or data that cannot be read, so any readable
                // backup count beats it.
                int currentOps = current != null ? TerrainGuardRules.Operations(current.GetByteArray(ZDOVars.s_TCData, null)) : -1;
                // Backup 40 edits against live 40 keeps the live copy; against live 12 it replaces
                // it; with no live compiler it is made again.
                string acted = ops <= currentOps ? "kept (as many edits now)" : current != null ? "replaced" : "made again";

                if (!dryRun && ops > currentOps)
                {
                    if (current != null)
                    {
                        Put(current, data);
                    }
                    else
                    {
                        // exact bytes from the save, ownerless
                        ZDO fresh = ZDOMan.instance.CreateNewZDO(new Vector3(keep.X, keep.Y, keep.Z), Prefab);
                        // Persistent so the new compiler is written to the save, and owner 0 so no
                        // peer holds it.
                        fresh.Persistent = true;
                        fresh.SetPrefab(Prefab);
                        fresh.SetOwner(0);
                        fresh.Set(ZDOVars.s_TCData, data);
                        created++;
                    }

                    // replaced counts both overwrites and new compilers, so created is always at
                    // most replaced.
                    replaced++;
                }

                zones.Add(new
                {
                    zone = g.Key.ToString(),
                    at = $"{zpos.x:0},{zpos.z:0}",
                    operations = ops,
                    operationsNow = currentOps,
                    compilersNow = compilers.Count,
                    acted
                });
            }

            // pieces the backup has within the radius that no longer stand at that spot, counted by prefab
            HashSet<string> nowPieces = PiecesNear(x, z, radius);
            // Only objects with a creator are compared, and the name falls back to the hash text
            // when ZNetScene or the prefab is missing.
            Dictionary<string, int> applied = backup
                .Where(o => o.Creator != 0 &&
                            (o.X - x) * (o.X - x) + (o.Z - z) * (o.Z - z) <= radius * radius
                            && !nowPieces.Contains(Key(o.Prefab, o.X, o.Y, o.Z)))
                .GroupBy(o => ZNetScene.instance?.GetPrefab(o.Prefab)?.name ?? o.Prefab.ToString())
                .ToDictionary(g => g.Key, g => g.Count());

            if (!dryRun && replaced > 0)
            {
                Plugin.Log.LogWarning($"Terrain restore: {replaced} zone(s) around ({x:0}, {z:0}) r {radius:0} from {folder} ({created} made again)");
                // Skips starting a second save while one is already running.
                if (!ZNet.instance.IsSaving())
                {
                    ZNet.instance.Save(false, false, false);
                }
            }

            return new { dryRun, folder, x, z, radius, zones, replaced, created, restored = applied };
        }

        /// <summary>
        /// Marking the sector dirty lets the changed data be sent out to peers.
        /// </summary>
        private static void Put(ZDO z, byte[] data)
        {
            z.Set(ZDOVars.s_TCData, data);
            ZDOMan.instance.SetDirtySector(z);
        }

        /// <summary>
        /// Searches one sector only; returns an empty list when the sector index is out of range or
        /// has no list.
        /// </summary>
        private static List<ZDO> CompilersIn(Vector3 at)
        {
            var found = new List<ZDO>();
            List<ZDO>[] all = BySector(ZDOMan.instance);
            uint sector = ZoneSystem.GetSectorIndex(at).Sector;
            if (all != null && sector < all.Length && all[(int)sector] != null)
            {
                foreach (ZDO z in all[(int)sector])
                {
                    if (z != null && z.GetPrefab() == Prefab)
                    {
                        found.Add(z);
                    }
                }
            }

            return found;
        }

        private static string Key(int prefab, float x, float y, float z)
        {
            // Rounds to steps of 1/3.33 units so small float differences still match: x 10.1 gives
            // 34, and x 10.2 gives 34 too.
            return $"{prefab}:{Mathf.RoundToInt(x * 3.33f)}:{Mathf.RoundToInt(y * 3.33f)}:{Mathf.RoundToInt(z * 3.33f)}";
        }

        private static HashSet<string> PiecesNear(float x, float zPos, float radius)
        {
            var found = new HashSet<string>();
            var zone = ZoneSystem.GetZone(new Vector3(x, 0f, zPos));
            var list = new List<ZDO>();
            // Walks a square of zones around the centre: radius 96 gives reach 3, so 7 by 7 zones.
            int reach = Mathf.CeilToInt(radius / 64f) + 1;
            for (int dx = -reach; dx <= reach; dx++)
            {
                for (int dz = -reach; dz <= reach; dz++)
                {
                    list.Clear();
                    ZDOMan.instance.FindSectorObjects(
                        new Vector2s(zone.x + dx, zone.y + dz),
                        new SimulationDistance(0, 0, false),
                        list, null);
                    foreach (ZDO z in list)
                    {
                        // Objects without a creator are left out, matching the creator filter in
                        // Run.
                        if (z.GetLong(ZDOVars.s_creator, 0L) == 0L)
                        {
                            continue;
                        }

                        Vector3 p = z.GetPosition();
                        found.Add(Key(z.GetPrefab(), p.x, p.y, p.z));
                    }
                }
            }

            return found;
        }
    }
}
