using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.QuickWins
{
    /// <summary>
    /// Items lying on the ground are removed after GroundItemMinutes, and the areas people
    /// keep things in are exempt: dungeons, wards, player bases, and anywhere within 30 m
    /// of a player's building.
    ///
    /// The server removes them: only the owner of an item may delete it, and its removal
    /// reaches every peer. Runs every IntervalSeconds over all item drops; the per-item
    /// check is the age rule plus the exemptions. Each removal is noted in Log.
    /// </summary>
    public static class GroundCleanup
    {
        /// <summary>
        /// Seconds between sweeps, counted on Time.time.
        /// </summary>
        public static float IntervalSeconds = 60f;
        public static ConfigEntry<float> Minutes;
        public static ConfigEntry<bool> Enabled;
        private static float _next;
        public static readonly List<string> Log = new List<string>();
        public static int LastRemoved, TotalRemoved, LastChecked;
        /// <summary>Verification-only override: -1 = off.</summary>
        public static float TestMaxAgeSeconds = -1f;
        public const float BuildRadius = 30f;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Server", "GroundCleanupEnabled", true,
                "The server removes items that lie on the ground too long (GroundItemMinutes)");
            // The default reuses BuildRadius, 30, so items go after 30 minutes.
            Minutes = ServerConfig.Bind(config, "Server", "GroundItemMinutes", BuildRadius,
                "Items lying on the ground this long are removed by the server (not in dungeons, wards, player bases or within 30 m of a player's building; 0 switches it off)");
        }

        /// <summary>ItemDrop's static instance list, PrivateArea's list of wards and Piece's
        /// list of all pieces - reflection, once.</summary>
        private static readonly System.Reflection.FieldInfo InstancesField =
            AccessTools.Field(typeof(ItemDrop), "s_instances");
        private static readonly System.Reflection.FieldInfo WardsField =
            AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        private static readonly System.Reflection.FieldInfo PiecesField =
            AccessTools.Field(typeof(Piece), "s_allPieces");

        private static List<ItemDrop> Instances()
        {
            return InstancesField?.GetValue(null) as List<ItemDrop>;
        }

        private static List<PrivateArea> Wards()
        {
            return WardsField?.GetValue(null) as List<PrivateArea>;
        }

        private static List<Piece> AllPieces()
        {
            return PiecesField?.GetValue(null) as List<Piece>;
        }

        private static double MaxAge
        {
            get
            {
                // The test override wins whenever it is 0 or more. At 0, every item with a spawn
                // time counts as old.
                if (TestMaxAgeSeconds >= 0f) return TestMaxAgeSeconds;
                float m = Minutes != null ? Minutes.Value : BuildRadius;
                return m * 60d;
            }
        }

        public static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null
                || ZoneSystem.instance == null) return;
            if (Enabled != null && !Enabled.Value) return;
            if (Time.time < _next) return;
            // Moved on before the off check, so a switched-off cleanup is looked at again only
            // once per interval.
            _next = Time.time + IntervalSeconds;
            // 0 minutes switches the cleanup off, unless the test override is set.
            if (MaxAge <= 0d && TestMaxAgeSeconds < 0f) return;

            Sweep();
        }

        /// <summary>Orchestrator entry point: the same check, now, over the listed items
        /// (default: every item drop).</summary>
        public static int Sweep(ICollection<ItemDrop> only = null)
        {
            // A caller's collection is copied, so it is never changed here.
            List<ItemDrop> list = only != null ? only.ToList() : Instances();
            if (list == null) return 0;

            DateTime now = ZNet.instance.GetTime();
            double maxAge = MaxAge;
            int removed = 0, checkedCount = 0;
            foreach (ItemDrop item in list.ToList())    // snapshot: removing changes the list
            {
                if (item == null) continue;
                checkedCount++;
                if (Keep(item, now, maxAge) != null) continue;

                // Keep returned "not networked" for a missing or invalid view, so the view here is
                // valid.
                ZNetView view = item.GetComponent<ZNetView>();
                // Name and position are read before the destroy, for the log line.
                string name = Utils.GetPrefabName(item.gameObject);
                Vector3 at = item.transform.position;
                // Only the owner may delete an item, so the server takes ownership first. The
                // removal then reaches every peer.
                if (!view.IsOwner()) view.ClaimOwnership();
                view.Destroy();
                removed++;
                Note(string.Format("removed {0} x{1} at {2:0}, {3:0}, {4:0}",
                    name, item.m_itemData.m_stack, at.x, at.y, at.z));
            }
            LastRemoved = removed;
            LastChecked = checkedCount;
            TotalRemoved += removed;
            if (removed > 0)
                Plugin.Log.LogInfo(string.Format("GroundCleanup: removed {0} of {1} items on the ground", removed, checkedCount));
            return removed;
        }

        /// <summary>The age rule and the exemptions: dungeons, unloaded areas, player bases,
        /// wards and buildings. Null = remove; anything else names why it is kept.</summary>
        public static string Keep(ItemDrop item, DateTime now, double maxAge)
        {
            ZNetView view = item.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return "not networked";
            // Spawn time is stored as DateTime ticks. An item without one is kept, never judged as
            // infinitely old.
            long spawn = view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
            if (spawn == 0L) return "no spawn time";
            // The age check comes first, so young items never reach the positional lookups.
            if ((now - new DateTime(spawn)).TotalSeconds < maxAge) return "young";

            Vector3 at = item.transform.position;
            if (item.IsPiece()) return "a piece";
            if (item.InTar()) return "in tar";
            if (World.HeightLayers.Sky(at.y)) return "dungeon";
            if (Mounts.MountServer.Indoors(at)) return "dungeon";
            if (Dungeons.DungeonServer.HostAt(at) != null) return "dungeon";
            if (Raids.RaidDefs.Find(at, out _, out _)) return "dungeon";
            // Runs before the base, ward and building checks, so those have the surroundings
            // loaded when they look.
            if (!AreaLoaded(at)) return "area not loaded";
            if (EffectArea.IsPointInsideArea(at, EffectArea.Type.PlayerBase, 0f) != null) return "player base";
            List<PrivateArea> wards = Wards();
            if (wards != null && wards.Any(w => Territory.Access.AreaHolds(w, at, 0f))) return "ward";
            if (NearBuilding(at)) return "near a player's building";
            return null;                                                              // old enough to remove
        }

        private static int _gridFrame = -1;
        private static Dictionary<long, List<Vector3>> _grid;

        /// <summary>The key of a grid cell the size of the exemption radius. The grid is built
        /// once per frame from the placed pieces; a query checks its own cell and the eight
        /// around it (whatever is within the radius lies in the nine).</summary>
        private static long Cell(int cx, int cz)
        {
            // The uint cast stops a negative cz from sign-extending over cx. Example: cx 1 and cz
            // -1 give 0x1_FFFFFFFF.
            return ((long)cx << 32) ^ (uint)cz;
        }

        private static bool NearBuilding(Vector3 at)
        {
            // Built at most once per frame, so a whole sweep shares one grid. Pieces placed during
            // that frame are not in it.
            if (_grid == null || _gridFrame != Time.frameCount)
            {
                _grid = new Dictionary<long, List<Vector3>>();
                _gridFrame = Time.frameCount;
                List<Piece> pieces = AllPieces();
                if (pieces != null)
                    foreach (Piece p in pieces)
                    {
                        if (p == null || !p.IsPlacedByPlayer()) continue;
                        Vector3 pp = p.transform.position;
                        long k = Cell(Mathf.FloorToInt(pp.x / BuildRadius), Mathf.FloorToInt(pp.z / BuildRadius));
                        List<Vector3> cell;
                        if (!_grid.TryGetValue(k, out cell)) _grid[k] = cell = new List<Vector3>();
                        cell.Add(pp);
                    }
            }
            // The cell size equals the radius, so any piece closer than 30 m lies in this cell or
            // one of the eight around it.
            int cx = Mathf.FloorToInt(at.x / BuildRadius), cz = Mathf.FloorToInt(at.z / BuildRadius);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    List<Vector3> cell;
                    if (!_grid.TryGetValue(Cell(cx + dx, cz + dz), out cell)) continue;
                    foreach (Vector3 p in cell)
                        if (Vector3.Distance(p, at) < BuildRadius) { return true; }
                }
            return false;
        }

        /// <summary>Only items whose zone and the zones of the points 30 m around it are
        /// loaded are judged.</summary>
        private static bool AreaLoaded(Vector3 at)
        {
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    // Samples the item's point and eight points 30 m around it. All their zones
                    // must be loaded.
                    Vector2s zone = ZoneSystem.GetZone(at + new Vector3(dx * 30f, 0f, dz * 30f));
                    if (!ZoneSystem.instance.IsZoneLoaded(zone)) return false;
                }
            return true;
        }

        private static void Note(string line)
        {
            Log.Add(line);
            // Keeps the last 50 lines, dropping the oldest.
            if (Log.Count > 50) Log.RemoveAt(0);
        }

        public static object State()
        {
            // Only the ten newest log lines.
            return new { maxAgeSeconds = MaxAge, interval = IntervalSeconds,
                lastRemoved = LastRemoved, lastChecked = LastChecked, totalRemoved = TotalRemoved,
                recent = Log.Skip(Math.Max(0, Log.Count - 10)).ToArray() };
        }
    }
}
