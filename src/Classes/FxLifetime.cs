using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Classes
{
    // Cast/skill effects are client-instantiated VFX/SFX GameObjects. They are tracked here and
    // removed on a timer, all at once when the local player dies, and effect ZDOs left orphaned
    // around the respawn destinations are swept while the local player stays missing.
    [HarmonyPatch]
    public static class FxLifetime
    {
        public const float DefaultLife = 3f;
        static readonly List<KeyValuePair<GameObject, float>> Live = new List<KeyValuePair<GameObject, float>>();

        public static void Track(GameObject[] objects, float life = DefaultLife)
        {
            if (objects == null) return;
            foreach (var o in objects)
                if (o != null) Live.Add(new KeyValuePair<GameObject, float>(o, Time.time + life));
        }

        public static void Tick()
        {
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                // Dropped once its object is already gone or its expiry is reached: tracked at 10
                // with life 3, it goes on the first Tick at or after 13.
                if (Live[i].Key != null && Time.time < Live[i].Value) continue;
                Remove(Live[i].Key);
                // The entry is dropped even when Remove skipped a non-owned object, so that object
                // is not retried.
                Live.RemoveAt(i);
            }
            WatchRespawn();
        }

        static void Remove(GameObject go)
        {
            if (go == null) return;
            var nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                if (!nv.IsOwner()) return; // owned elsewhere — the owner removes it
                ZNetScene.instance.Destroy(go);
            }
            else Object.Destroy(go);
        }

        // Clears every tracked effect when the local player dies.
        [HarmonyPatch(typeof(Player), "OnDeath")]
        [HarmonyPrefix]
        static void Player_OnDeath(Player __instance)
        {
            // As a prefix this runs before the game's own death handling; other players' deaths
            // are ignored.
            if (__instance == Player.m_localPlayer) RemoveAll();
        }

        public static void RemoveAll()
        {
            foreach (var e in Live) Remove(e.Key);
            Live.Clear();
        }

        // While connected as a client without a local player (waiting to respawn), sweep orphaned
        // effects every RespawnViewAge seconds.
        const float RespawnViewAge = 12f;
        static float _respawnWaitSince = -1f;

        static void WatchRespawn()
        {
            bool viewDark = Player.m_localPlayer == null && Game.instance != null
                         && ZNetScene.instance != null && ZNet.instance != null
                         && !ZNet.instance.IsDedicated()
                         && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected;
            if (!viewDark) { _respawnWaitSince = -1f; return; }
            // -1 means not waiting. The first dark tick only starts the clock, then a sweep
            // follows every 12 s: dark from 100 sweeps near 112, then 124. Any tick with a local
            // player or without a connection resets it.
            if (_respawnWaitSince < 0) { _respawnWaitSince = Time.time; return; }
            if (Time.time - _respawnWaitSince < RespawnViewAge) return;
            _respawnWaitSince = Time.time;

            int n = CleanupOrphanedEffects();
            if (n > 0) Plugin.Log.LogWarning(string.Format("Respawn was blocked by {0} orphaned effect object(s); removed them", n));
        }

        // Destroys effect ZDOs (prefab names starting with vfx_, sfx_ or fx_) that have no
        // instance in the zones of the start location and of the custom spawn point.
        public static int CleanupOrphanedEffects()
        {
            // Expects Game, ZoneSystem, ZNetScene and ZDOMan instances. With no start-location
            // icon and no custom spawn point, nothing is scanned and 0 is returned.
            var zones = new List<Vector2i>();
            if (ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out var marker))
                zones.Add(ZoneSystem.GetZone(marker));
            var profile = Game.instance.GetPlayerProfile();
            if (profile != null && profile.HaveCustomSpawnPoint())
                zones.Add(ZoneSystem.GetZone(profile.GetCustomSpawnPoint()));

            var valid = Traverse.Create(ZNetScene.instance);
            int killed = 0;
            foreach (var zone in zones)
            {
                var list = new List<ZDO>();
                ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), list, null);
                // The candidates are copied into a list before any ZDO is destroyed.
                foreach (var z in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(list,
                    z => (bool)valid.Method("IsPrefabZDOValid", z).GetValue()
                      && ZNetScene.instance.FindInstance(z) == null)))
                {
                    // An unknown prefab yields an empty name and is skipped; the prefix test is
                    // case-sensitive.
                    var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab())?.name ?? "";
                    if (!prefab.StartsWith("vfx_") && !prefab.StartsWith("sfx_") && !prefab.StartsWith("fx_")) continue;
                    // Ownership is claimed first, matching the rule in Remove that only the owner
                    // destroys an object.
                    z.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(z);
                    killed++;
                }
            }
            return killed;
        }
    }
}
