using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using ValheimMMO.Building;

namespace ValheimMMO.World
{
    /// <summary>
    /// Height layers of the world (surface, sky, basement). The client's object pass and area readiness only
    /// look at the layer the reference point is on.
    /// </summary>
    [HarmonyPatch]
    public static class HeightLayers
    {
        /// <summary>
        /// Height above which the sky layer starts.
        /// </summary>
        public const float SkyFrom = 1000f;

        /// <summary>
        /// Cached with the player it was read from, and re-read only when the local player object
        /// changes.
        /// </summary>
        private static Player _ownFor;
        private static ZNetView _ownView;

        public static bool Sky(float y) => y > SkyFrom;

        /// <summary>0 the surface, 1 the sky, 2 a basement.</summary>
        public static int Layer(float y) => y <= SkyFrom ? 0 : (Basements.IsBasement(y) ? 2 : 1);

        /// <summary>Objects taken out of the last object pass for being on another layer.</summary>
        public static int Removed { get; private set; }

        private static readonly int LocationProxy = "LocationProxy".GetStableHashCode();

        private static readonly int WardPrefab = "guard_stone".GetStableHashCode();

        private static readonly MethodInfo CreateObjects = AccessTools.Method(typeof(ZNetScene), "CreateObjects");
        private static readonly MethodInfo RemoveObjects = AccessTools.Method(typeof(ZNetScene), "RemoveObjects");
        /// <summary>
        /// Shared by both reflective calls in every pass, since CreateObjects and RemoveObjects
        /// take the same two lists.
        /// </summary>
        private static readonly object[] Args = new object[2];

        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
        private static readonly List<ZDO> DeadBuffer = new List<ZDO>();
        private static float _lastDeadNote = -999f;
        private static readonly List<ZDO> ReadyBuffer = new List<ZDO>();
        private static readonly MethodInfo PrefabValid =
            AccessTools.Method(typeof(ZNetScene), "IsPrefabZDOValid");

        /// <summary>Objects that belong to every layer.</summary>
        public static bool BothLayers(ZDO z) => z.GetPrefab() == LocationProxy;

        public static bool InLayer(ZDO z, int layer) =>
            Layer(z.GetPosition().y) == layer || BothLayers(z) ||
            // Guard stones also count for the basement layer.
            layer == 2 && z.GetPrefab() == WardPrefab;

        /// <summary>
        /// Keeps in the list, from <paramref name="start"/> on, only the objects on the viewer's layer,
        /// and returns how many were taken out.
        /// </summary>
        public static int KeepLayer(List<ZDO> list, int start, float viewerY)
        {
            // Compacts in place and keeps order. For example, [a, b, c, d] with b and d off the
            // layer gives [a, c], and 2 is returned.
            int layer = Layer(viewerY);
            int kept = start;
            for (int i = start; i < list.Count; i++)
            {
                if (InLayer(list[i], layer))
                {
                    list[kept++] = list[i];
                }
            }
            int removed = list.Count - kept;
            if (removed > 0)
            {
                list.RemoveRange(kept, removed);
            }
            return removed;
        }

        /// <summary>
        /// The game's object pass, limited to the reference point's layer: objects on other layers are left out
        /// of the lists, so RemoveObjects destroys their instances.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool ZNetScene_CreateDestroyObjects(ZNetScene __instance,
            List<ZDO> ___m_tempCurrentObjects, List<ZDO> ___m_tempCurrentDistantObjects, bool __runOriginal)
        {
            // Another prefix already skipped the original.
            if (!__runOriginal)
            {
                // Returning false keeps the original skipped.
                return false;
            }
            // Dedicated servers and missing managers keep the game's own pass.
            if (ZNet.instance == null || ZNet.instance.IsDedicated() || ZDOMan.instance == null)
            {
                return true;
            }

            Vector3 point = ZNet.instance.GetReferencePosition();
            // These lists are reused from pass to pass, so they are emptied before being filled
            // again.
            ___m_tempCurrentObjects.Clear();
            ___m_tempCurrentDistantObjects.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), ZNet.instance.GetSyncedSimulationDistance(),
                ___m_tempCurrentObjects, ___m_tempCurrentDistantObjects);
            // Counts both lists for this pass only. It is overwritten each pass, not added to.
            Removed = KeepLayer(___m_tempCurrentObjects, 0, point.y) +
                       KeepLayer(___m_tempCurrentDistantObjects, 0, point.y);
            // This must run after KeepLayer, or the filter would take the player out again. The
            // player is added only to the near list.
            KeepOwnPlayer(___m_tempCurrentObjects, point.y);

            // The lists must be final here, because RemoveObjects destroys every instance whose
            // object is not listed.
            Args[0] = ___m_tempCurrentObjects;
            Args[1] = ___m_tempCurrentDistantObjects;
            CreateObjects.Invoke(__instance, Args);
            try
            {
                RemoveObjects.Invoke(__instance, Args);
            }
            // A destroyed instance still listed makes RemoveObjects throw; reflection wraps it.
            catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is System.NullReferenceException)
            {
                // Retried at most once. A second throw from RemoveObjects is not caught here.
                int n = DropDead(__instance);
                // Warns at most once a minute. The starting value of -999 lets the first warning
                // through.
                if (Time.time - _lastDeadNote > 60f)
                {
                    _lastDeadNote = Time.time;
                    Plugin.Log.LogWarning($"Object pass: {n} destroyed object(s) still listed, dropped");
                }
                // RemoveObjects stopped where it threw; run it again for the rest.
                if (n > 0)
                {
                    RemoveObjects.Invoke(__instance, Args);
                }
                return false;
            }
            // The pass is already done, so the original is skipped.
            return false;
        }

        public static int DeadDropped { get; private set; }

        /// <summary>
        /// Drops the scene's entries whose instances no longer exist, and returns how many were dropped.
        /// </summary>
        internal static int DropDead(ZNetScene scene)
        {
            // Collected first and removed afterwards, because removing from a Dictionary while
            // enumerating it throws.
            Dictionary<ZDO, ZNetView> map = Instances(scene);
            DeadBuffer.Clear();
            foreach (KeyValuePair<ZDO, ZNetView> pair in map)
            {
                // Unity's overloaded null check is also true for a view that has been destroyed
                // but is still referenced.
                if (pair.Value == null)
                {
                    DeadBuffer.Add(pair.Key);
                }
            }
            foreach (ZDO z in DeadBuffer)
            {
                map.Remove(z);
            }
            // Adds up over the whole session, unlike the count returned.
            DeadDropped += DeadBuffer.Count;
            return DeadBuffer.Count;
        }

        /// <summary>
        /// Keeps our own player in the pass when it is on another layer than the reference point.
        /// </summary>
        private static void KeepOwnPlayer(List<ZDO> near, float viewerY)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            if (_ownFor != player)
            {
                _ownFor = player;
                _ownView = player.GetComponent<ZNetView>();
            }
            ZNetView view = _ownView;
            ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
            // On the viewer's layer, KeepLayer already decided on the player, so nothing is added.
            if (z == null || Layer(z.GetPosition().y) == Layer(viewerY))
            {
                return;
            }
            // Guards against listing the player twice.
            if (!near.Contains(z))
            {
                near.Add(z);
                // Adds up over the session, counting only passes where the player had to be added.
                KeptPlayer++;
            }
        }

        public static int KeptPlayer { get; private set; }

        /// <summary>
        /// An area is ready once the zone is loaded and every valid object on the point's layer has an instance.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "IsAreaReady")]
        [HarmonyPrefix]
        private static bool ZNetScene_IsAreaReady(ZNetScene __instance, Vector3 point, ref bool __result)
        {
            if (ZNet.instance == null || ZNet.instance.IsDedicated() || ZDOMan.instance == null)
            {
                return true;
            }
            Vector2s zone = ZoneSystem.GetZone(point);
            // An unloaded zone is never ready, whatever its objects.
            if (!ZoneSystem.instance.IsZoneLoaded(zone))
            {
                __result = false;
                return false;
            }
            ReadyBuffer.Clear();
            // Only the near list is gathered; the distant list is passed as null.
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), ReadyBuffer, null);
            int layer = Layer(point.y);
            // Ready unless some object is missing an instance, so a zone with no objects is ready.
            __result = true;
            foreach (ZDO z in ReadyBuffer)
            {
                // Objects on other layers are never instantiated here, so they are not waited for.
                if (InLayer(z, layer) && (bool)PrefabValid.Invoke(__instance, new object[] { z }) &&
                    __instance.FindInstance(z) == null)
                {
                    __result = false;
                    break;
                }
            }
            // The original never runs on a client, so objects on other layers cannot hold
            // readiness back.
            return false;
        }
    }
}
