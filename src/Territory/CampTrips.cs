using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.World;

namespace ValheimMMO.Territory
{
    /// <summary>
    /// Paid portal trips to the camps (the portal list's "camps" part): the price grows with the
    /// character's level and the distance, and a trip starts a cooldown. The server decides and
    /// answers camp_go; the client pays and travels, or asks camp_undo when it can't, which
    /// gives the cooldown back for a short while after the decision.
    /// </summary>
    public static class CampTrips
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _baseCopper;
        private static ConfigEntry<int> _perKmCopper;
        private static ConfigEntry<float> _cooldownMinutes;

        /// <summary>Seconds after a decision in which camp_undo still counts.</summary>
        private const float UndoSeconds = 30f;

        private class Trip
        {
            public long Previous;
            public float Until;
            public long Peer;
        }

        private static readonly Dictionary<string, long> LastUse = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Trip> Pending = new Dictionary<string, Trip>(StringComparer.OrdinalIgnoreCase);

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Territory", "CampTrips", true,
                "Portals can take players to the camps for a price (level and distance), with a cooldown");
            _baseCopper = ServerConfig.Bind(config, "Territory", "CampTripBase", 20,
                "Copper a camp trip costs at level 1 before distance");
            _perKmCopper = ServerConfig.Bind(config, "Territory", "CampTripPerKm", 30,
                "Copper per kilometre of a camp trip at level 1 (scales with level like the base)");
            _cooldownMinutes = ServerConfig.Bind(config, "Territory", "CampTripCooldownMinutes", 10f,
                "Minutes between camp trips of one character");
        }

        public static bool Enabled => _enabled == null || _enabled.Value;

        /// <summary>The cooldown between trips, in seconds.</summary>
        public static long CooldownSeconds => (long)(Mathf.Max(0f, _cooldownMinutes?.Value ?? 10f) * 60f);

        /// <summary>The camps a portal can take you to, by name.</summary>
        public static List<Camps.Camp> Destinations()
        {
            if (!Enabled) return new List<Camps.Camp>();
            return Camps.All.Where(c => c != null && !string.IsNullOrEmpty(c.Id))
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Seconds until this character may take the next trip.</summary>
        public static long CooldownLeft(string name)
        {
            if (string.IsNullOrEmpty(name) || !LastUse.TryGetValue(name, out long at)) return 0L;
            return Math.Max(0L, at + CooldownSeconds - Now);
        }

        /// <summary>
        /// The price of a trip of <paramref name="metres"/> at a level: (base + per km) times a
        /// level factor of 1 + level/10, in copper, at least 1.
        /// </summary>
        public static long Price(int level, float metres)
        {
            float km = Mathf.Max(0f, metres) / 1000f;
            float factor = 1f + Mathf.Max(1, level) / 10f;
            float copper = ((_baseCopper?.Value ?? 20) + (_perKmCopper?.Value ?? 30) * km) * factor;
            return Math.Max(1L, (long)Mathf.Round(copper));
        }

        public static long Price(int level, Vector3 from, Camps.Camp camp)
            => Price(level, camp == null ? 0f : Utils.DistanceXZ(from, camp.Position));

        /// <summary>
        /// Decides a trip from a portal at <paramref name="from"/> to a camp: where the character
        /// arrives, facing the camp, and what it costs. Null on success (the cooldown starts, and
        /// camp_undo may still give it back); else why not.
        /// </summary>
        public static string Decide(long peer, string me, Vector3 from, string campId, out Vector3 to, out Quaternion rot,
            out long cost, out string name)
        {
            to = Vector3.zero;
            rot = Quaternion.identity;
            cost = 0L;
            name = "";
            if (!Enabled) return "Camp trips are off on this realm.";
            Camps.Camp camp = Camps.Get(campId);
            if (camp == null) return "There is no such camp.";
            long left = CooldownLeft(me);
            if (left > 0L) return string.Format("You can take the next camp trip in {0} min.", Mathf.CeilToInt(left / 60f));
            int level = Server.CharacterServer.ByName(me)?.Level ?? 1;
            cost = Price(level, from, camp);
            name = camp.Name;
            // Arrive a few metres off the camp's centre on the side the portal lies, facing it.
            Vector3 side = from - camp.Position;
            side.y = 0f;
            side = side.sqrMagnitude > 0.01f ? side.normalized : Vector3.back;
            to = camp.Position + side * 6f;
            float ground = to.y;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(to, out float h)) ground = h;
            else if (WorldGenerator.instance != null) ground = WorldGenerator.instance.GetHeight(to.x, to.z);
            to.y = ground + 0.5f;
            rot = Quaternion.LookRotation(-side);
            Pending[me] = new Trip { Previous = LastUse.TryGetValue(me, out long was) ? was : 0L, Until = Time.time + UndoSeconds, Peer = peer };
            LastUse[me] = Now;
            Plugin.Log.LogInfo($"Camp trips: {me} to {camp.Name} for {cost}c");
            return null;
        }

        /// <summary>The client could not travel or pay: the decided trip is void and its cooldown given back.</summary>
        public static void Undo(string me, long peer)
        {
            if (string.IsNullOrEmpty(me) || !Pending.TryGetValue(me, out Trip trip) || trip.Peer != peer) return;
            Pending.Remove(me);
            if (trip.Previous > 0L) LastUse[me] = trip.Previous;
            else LastUse.Remove(me);
            Plugin.Log.LogInfo($"Camp trips: {me}'s trip was undone");
        }

        /// <summary>Trips no longer undoable are final.</summary>
        public static void TickUndos()
        {
            if (Pending.Count == 0) return;
            foreach (string name in Pending.Where(kv => Time.time >= kv.Value.Until).Select(kv => kv.Key).ToList())
                Pending.Remove(name);
        }

        /// <summary>Admin/test: clear a character's cooldown, or set their last trip <paramref name="usedAgo"/> seconds back.</summary>
        public static object AdminReset(string name, long? usedAgo)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name");
            Pending.Remove(name);
            if (usedAgo.HasValue) LastUse[name] = Now - Math.Max(0L, usedAgo.Value);
            else LastUse.Remove(name);
            return ServerState(name);
        }

        public static object ServerState(string name)
        {
            return new
            {
                enabled = Enabled,
                name,
                cooldownSeconds = CooldownSeconds,
                cooldownLeft = CooldownLeft(name),
                lastUsed = name != null && LastUse.TryGetValue(name, out long at) ? at : 0L,
                pending = name != null && Pending.ContainsKey(name),
                camps = Destinations().Count,
            };
        }
    }
}
