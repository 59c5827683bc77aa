/*
 * Clears the ground inside a camp's footprint, or only counts what would go, in one shared
 * server-side scan. The scan first handles location proxies, taking a ruin's parts or a location's
 * entrance parts when they fall inside the camp. It then removes networked objects whose prefab is
 * in the cached ground-cover set and that no player placed. Parts already taken with a ruin are
 * skipped in the second pass. Reset drops the cached prefab set, and the static result list is
 * reused by every scan.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ValheimMMO.World.Builds
{
    // A camp footprint clears the ground: trees, rocks and bushes are removed so no tree grows through a wall,
    // and ruins standing inside the camp go with them.
    public static class VegetationClearing
    {
        /// <summary>
        /// Stable hash codes of the ground-cover prefab names; stays null until first needed, and
        /// Reset nulls it so the next call rebuilds it.
        /// </summary>
        static HashSet<int> _vegetation;
        /// <summary>
        /// Reused by every Scan, which clears it first, so its contents only hold until the next
        /// scan.
        /// </summary>
        static readonly List<ZDO> Found = new List<ZDO>();
        static readonly int ProxyPrefab = "LocationProxy".GetStableHashCode();
        /// <summary>
        /// Checked only against Destructible prefabs, as a case-insensitive substring match, so a
        /// name such as "Pinetree_01" matches both "pine" and "tree".
        /// </summary>
        static readonly Regex Natural = new Regex("bush|rock|stub|stump|shrub|boulder|beech|birch|oak|pine|fir|tree|sapling|log|root|vine|bramble|mushroom|thistle|dandelion|flint|stone|berr|cliff|ice|grausten|ash|yggdrasil|mist|nest|guck|carrot|turnip|onion|barley|flax|fern",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static void Reset() { _vegetation = null; }

        // What counts as ground cover: a tree, log, rock or pickable by behaviour, or a destructible whose name reads as scenery.
        // Pieces, creatures, items, containers, doors, portals and altars never count. Cached after first use.
        static HashSet<int> Vegetation()
        {
            if (_vegetation != null) return _vegetation;
            _vegetation = new HashSet<int>();
            foreach (GameObject g in ZNetScene.instance.m_prefabs)
            {
                // Only prefabs with a ZNetView have world objects that the sector search can
                // return.
                if (g == null || g.GetComponent<ZNetView>() == null) continue;
                if (g.GetComponent<Piece>() != null || g.GetComponent<Character>() != null || g.GetComponent<ItemDrop>() != null ||
                    g.GetComponent<Container>() != null || g.GetComponent<Door>() != null || g.GetComponent<TeleportWorld>() != null ||
                    g.GetComponent<ItemStand>() != null || g.GetComponent<OfferingBowl>() != null || g.GetComponent<RuneStone>() != null ||
                    g.GetComponent<Vegvisir>() != null || g.GetComponent<BossStone>() != null) continue;
                // The exclusions above run first, so a Pickable that is also an ItemDrop or
                // Container is never counted.
                if (g.GetComponent<TreeBase>() != null || g.GetComponent<TreeLog>() != null || g.GetComponent<MineRock>() != null ||
                    g.GetComponent<MineRock5>() != null || g.GetComponent<Pickable>() != null ||
                    (g.GetComponent<Destructible>() != null && Natural.IsMatch(g.name)))
                    _vegetation.Add(g.name.GetStableHashCode());
            }
            return _vegetation;
        }

        public static int Clear(CampBuild cb) { return Scan(cb, true, null); }
        /// <summary>
        /// Keys are prefab names, and ruins are keyed "ruin " plus the location name.
        /// </summary>
        public static Dictionary<string, int> Count(CampBuild cb) { var found = new Dictionary<string, int>(); Scan(cb, false, found); return found; }

        static int Scan(CampBuild cb, bool remove, Dictionary<string, int> found)
        {
            // Off the server, or before the managers exist, nothing is scanned: Clear returns 0
            // and Count returns an empty dictionary.
            if (cb == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null) return 0;
            var ids = Vegetation();

            Found.Clear();
            // FindSectorObjects takes a radius in zones.
            float reach = Mathf.Max(cb.ClearRadius, cb.Shaper != null ? cb.Shaper.Extent : 0f);
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(cb.Origin),
                new SimulationDistance(Mathf.CeilToInt(reach / ZoneSystem.c_ZoneSize) + 1), Found);
            int n = 0;
            var gone = new HashSet<ZDOID>();
            // Proxies go first, so their parts are marked gone before the ground-cover pass;
            // ToList snapshots them before any removal.
            foreach (ZDO z in Found.Where(z => z.GetPrefab() == ProxyPrefab).ToList())
            {
                if (Utils.DistanceXZ(z.GetPosition(), cb.Origin) < cb.KeepRadius) continue;
                var ruin = LocationReset.RuinParts(z);
                string kind;
                if (ruin != null)
                {
                    // One part inside the camp is enough to take the whole ruin.
                    if (!ruin.Any(r => InCamp(cb, r.GetPosition()))) continue;
                    kind = LocationReset.LocationOf(z)?.m_prefab.name ?? "ruin";
                }
                else
                {
                    var one = LocationReset.LocationOf(z);
                    float lr = one?.m_exteriorRadius ?? 0f;
                    float d0 = Utils.DistanceXZ(z.GetPosition(), cb.Origin);
                    // The proxy may stand outside the clear radius by up to the location's
                    // exterior radius: with clear 40 and exterior 20, a proxy 55 away still
                    // counts.
                    if (d0 < cb.KeepRadius || d0 > cb.ClearRadius + lr) continue;
                    var door = LocationReset.EntranceParts(z);
                    if (door == null) continue;
                    ruin = door;
                    kind = one?.m_prefab.name ?? "ruin";
                }
                if (found != null) found["ruin " + kind] = found.TryGetValue("ruin " + kind, out int c1) ? c1 + 1 : 1;
                // Marking happens in count mode too, so the second pass does not count these parts
                // twice.
                foreach (ZDO part in ruin) gone.Add(part.m_uid);
                if (remove)
                {
                    foreach (ZDO part in ruin) { gone.Add(part.m_uid); Destroy(part); }
                    Destroy(z);
                    Plugin.Log.LogInfo($"Builds: removed the ruin {kind} ({ruin.Count} parts) inside {cb.CampId}");
                }
                // The total counts parts, not ruins, and the proxy itself is not counted.
                n += ruin.Count;
            }
            foreach (ZDO z in Found)
            {
                if (gone.Contains(z.m_uid)) continue; // already gone with its ruin
                if (z.GetPrefab() == ProxyPrefab) continue;
                Vector3 p = z.GetPosition();
                if (p.y > 1000f) continue; // in storage
                float d = Utils.DistanceXZ(p, cb.Origin);
                if (d < cb.KeepRadius) continue;
                // Past the clear radius, an object is taken only where the shaper moved the ground
                // under it.
                if (d > cb.ClearRadius && !(cb.Shaper != null && cb.Shaper.Moved(p.x, p.z))) continue;
                if (!ids.Contains(z.GetPrefab())) continue;
                if (z.GetLong(ZDOVars.s_creator, 0L) != 0L) continue; // a player placed it
                if (found != null)
                {
                    var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                    // An unknown prefab is reported by its hash number.
                    string name = prefab != null ? prefab.name : z.GetPrefab().ToString();
                    found[name] = found.TryGetValue(name, out int c) ? c + 1 : 1;
                }
                if (remove) Destroy(z);
                n++;
            }
            if (remove && n > 0) Plugin.Log.LogInfo($"Builds: cleared {n} trees, rocks and bushes inside {cb.CampId}");
            return n;
        }

        static bool InCamp(CampBuild cb, Vector3 p)
        {
            float d = Utils.DistanceXZ(p, cb.Origin);
            return d >= cb.KeepRadius && (d <= cb.ClearRadius || (cb.Shaper != null && cb.Shaper.Moved(p.x, p.z)));
        }

        /// <summary>
        /// Returns false before the scene exists, rather than building the cache from a missing
        /// prefab list.
        /// </summary>
        public static bool IsVegetation(int prefab) { return ZNetScene.instance != null && Vegetation().Contains(prefab); }

        // A tree has to be destroyed by its owner or the client that owns it replaces it on its next look.
        public static void Remove(ZDO z) { Destroy(z); }

        static void Destroy(ZDO z)
        {
            ResourceRefresh.Ignore(z.m_uid); // our own removal, not the player felling it
            ZNetView nv = ZNetScene.instance.FindInstance(z);
            // A loaded instance is claimed and destroyed through the scene; otherwise the object
            // is taken over with this session's id and destroyed directly.
            if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(nv.gameObject); return; }
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }
    }
}
