using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimMMO.Map
{
    /// <summary>
    /// One destination to navigate, kept locally, plus short-lived map pings exchanged
    /// with other players.
    /// </summary>
    public static class MapWaypoint
    {
        /// <summary>How long a ping beacon stays on the map.</summary>
        public const float PingLife = 10f;

        /// <summary>Click within this many map pixels of an existing waypoint to clear it.</summary>
        public const float ClearRadiusPixels = 26f;

        /// <summary>Pings that arrived from other players.</summary>
        public static int PingsReceived;

        /// <summary>
        /// Pin handle for the goal and the map it was added to. Both are reset when the map
        /// instance changes.
        /// </summary>
        static Minimap.PinData _pin;
        static Minimap _pinOn;
        /// <summary>
        /// The routed RPC instance the receive handler is registered on, so a new session's
        /// instance gets its own registration.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Time.time of the last ping sent, guild or not, so both kinds share one cooldown.
        /// </summary>
        static float _lastSend;

        /// <summary>Ping beacons, from this player and from any other that pinged. Capped.</summary>
        public static readonly List<Mark> Pings = new List<Mark>();

        /// <summary>
        /// One beacon on the map. From is also the identity used to replace an earlier ping by the
        /// same sender.
        /// </summary>
        public sealed class Mark
        {
            public string From;
            public Vector3 Pos;
            /// <summary><see cref="Time.time"/> when this arrived.</summary>
            public float At;
            public Minimap.PinData Pin;
            /// <summary>A ping sent just to the guild. Tinted with the guild colour.</summary>
            public bool Guild;
        }

        /// <summary>The guild's own colour.</summary>
        static Color GuildTint => Guilds.GuildPerks.ColorOf(Guilds.GuildClient.State?.Colour ?? 0);

        /// <summary>Full brightness while it is fresh, then the last three seconds fade it out.</summary>
        public static float AlphaOf(Mark m)
        {
            var age = Time.time - m.At;
            if (age < PingLife - 3f)
            {
                return 1f;
            }

            // With PingLife 10 the fade starts at age 7. At age 8.5 alpha is (10 - 8.5) / 3 = 0.5,
            // and from age 10 on it is clamped to 0.
            return Mathf.Clamp01((PingLife - age) / 3f);
        }

        /// <summary>The goal: one destination, or none.</summary>
        public static Vector3? Point { get; private set; }

        /// <summary>Set the goal at a world spot.</summary>
        public static void Set(Vector3 world)
        {
            // Height is dropped, since distance and pins use only X and Z.
            world.y = 0;
            Point = world;
            Sync();
        }

        /// <summary>Clear the goal and pull its pin off the map.</summary>
        public static void Clear()
        {
            Point = null;
            Sync();
        }

        /// <summary>
        /// Toggle a goal at a world spot: clicking near the existing one clears it, otherwise
        /// (re)sets it (one destination, not a list). Returns whether it cleared.
        /// </summary>
        public static bool Toggle(Vector3 world, float clearRadiusMetres)
        {
            if (Point.HasValue)
            {
                // A click at exactly the radius still clears.
                var onMe = Utils.DistanceXZ(Point.Value, world) <= clearRadiusMetres;
                if (onMe)
                {
                    Clear();
                    return true;
                }
            }

            Set(world);
            return false;
        }

        /// <summary>
        /// Straight-line distance (metres) from a world point to the goal, or -1 when
        /// there is no goal. The real route isn't computed here; this is only the "how far away" text.
        /// </summary>
        public static float DistanceFrom(Vector3 from)
        {
            if (!Point.HasValue)
            {
                return -1f;
            }

            return Utils.DistanceXZ(Point.Value, from);
        }

        /// <summary>
        /// Distance as short text for the UI readout: metres up close, kilometres beyond.
        /// "" for no goal (negative input) so callers can show it straight.
        /// </summary>
        public static string DistanceText(float metres)
        {
            if (metres < 0)
            {
                return "";
            }

            if (metres < 1000f)
            {
                // 412.4 gives "412 m" and 1234 gives "1.2 km". The km text uses the current
                // culture's decimal separator.
                return (Mathf.RoundToInt(metres)) + " m";
            }

            return (metres / 1000f).ToString("0.0") + " km";
        }

        // ---------------- Ping ----------------

        // Enough to hear "come here", not enough to spam everyone at one beacon.
        const float MyCooldown = 2f;

        public const int MaxPings = 5;

        /// <summary>
        /// Marks a ping locally and sends it to the server to pass on. Guild pings need a guild
        /// and wait longer between sends. Returns whether it was sent.
        /// </summary>
        public static bool SendPing(Vector3 world, bool guild = false)
        {
            if (guild && !Guilds.GuildClient.InGuild)
            {
                return false;
            }

            // A guild ping waits 5 s and any other waits 2 s, both measured from the last send of
            // either kind.
            if (Time.time - _lastSend < (guild ? 5f : MyCooldown))
            {
                return false;
            }

            _lastSend = Time.time;
            world.y = 0;
            var me = Player.m_localPlayer;
            // The local mark is added before, and regardless of, sending, so the sender sees its
            // own beacon even without a network session. It is named "You" when there is no local
            // player.
            AddMark(me != null ? me.GetPlayerName() : "You", world, guild);
            if (ZRoutedRpc.instance != null)
            {
                // Only X, Z and a guild byte (1 or 0) are written. Height is not sent.
                var pkg = new ZPackage();
                pkg.Write(world.x);
                pkg.Write(world.z);
                pkg.Write((byte)(guild ? 1 : 0));
                ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_MapPing", pkg);
            }

            return true;
        }

        static void RPC_Pinged(long sender, ZPackage pkg)
        {
            // Incoming packages begin with a sender name string that outgoing ones don't carry,
            // then X and Z.
            var from = pkg.ReadString();
            var x = pkg.ReadSingle();
            var z = pkg.ReadSingle();
            // The guild byte is optional: a package that ends after Z reads as a normal ping.
            var guild = pkg.GetPos() < pkg.Size() && pkg.ReadByte() == 1;
            PingsReceived++;
            AddMark(from, new Vector3(x, 0f, z), guild);
        }

        static void AddMark(string from, Vector3 pos, bool guild = false)
        {
            // One live ping per person: a second one in the same spot reads as "same one moved",
            // not a second arrow from the same player.
            for (var i = Pings.Count - 1; i >= 0; i--)
            {
                // Walks backwards because Remove deletes from the list.
                if (Pings[i].From == from)
                {
                    Remove(Pings[i]);
                }
            }

            // Marks are appended in arrival order, so index 0 is the oldest. Afterwards at most
            // MaxPings - 1 remain, leaving room for the new one.
            while (Pings.Count >= MaxPings)
            {
                Remove(Pings[0]);
            }

            var m = new Mark { From = from, Pos = pos, At = Time.time, Guild = guild };
            Pings.Add(m);
            Play();
            Sync();
        }

        static void Remove(Mark m)
        {
            // With no map there is no pin to remove, but the handle is still dropped.
            if (m.Pin != null && Minimap.instance != null)
            {
                Minimap.instance.RemovePin(m.Pin);
            }

            m.Pin = null;
            Pings.Remove(m);
        }

        static void Play()
        {
            try
            {
                var sound = PrefabManager.Cache.GetPrefab<GameObject>("sfx_gui_select");
                if (sound != null)
                {
                    UnityEngine.Object.Instantiate(sound);
                }
            }
            catch (Exception e)
            {
                // A missing or failing sound only logs, and the ping itself still shows.
                Plugin.Log.LogDebug("Ping sound unavailable: " + e.Message);
            }
        }

        /// <summary>The goal pin and every live ping, put on the current map.</summary>

        static void Sync()
        {
            var mm = Minimap.instance;
            if (mm == null)
            {
                // Nothing to place yet. Tick calls Sync again once a map exists.
                return;
            }

            // Vanilla throws every pin away when the map closes and builds fresh ones for the next
            // one. A pin handle left from the last open map is a dead reference now, so notice the
            // map was rebuilt, and point at the live one.
            if (_pinOn != mm)
            {
                _pinOn = mm;
                _pin = null;
                foreach (var m in Pings)
                {
                    m.Pin = null;
                }
            }

            if (Point.HasValue)
            {
                if (_pin == null)
                {
                    _pin = mm.AddPin(Point.Value, Minimap.PinType.Icon3, "Waypoint", false, false, 0L,
                        new Splatform.PlatformUserID());
                    _pin.m_icon = MapIcons.Waypoint();
                }
                else
                {
                    // The existing pin is moved rather than replaced.
                    _pin.m_pos = Point.Value;
                }
            }
            else if (_pin != null)
            {
                mm.RemovePin(_pin);
                _pin = null;
            }

            foreach (var m in Pings)
            {
                // Only pings without a pin get one. After a map rebuild that is all of them.
                if (m.Pin == null)
                {
                    m.Pin = mm.AddPin(m.Pos, Minimap.PinType.Icon3, m.From + (m.Guild ? " pinged (guild)" : " pinged"),
                        false, false, 0L, new Splatform.PlatformUserID());
                    m.Pin.m_icon = MapIcons.Ping();
                }
            }
        }

        public static void Tick()
        {
            // Registers only on non-server peers, and again whenever the routed RPC instance is
            // replaced.
            if (ZRoutedRpc.instance != null && _registeredOn != ZRoutedRpc.instance && ZNet.instance != null && !ZNet.instance.IsServer())
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register("ValheimMMO_MapPinged", new Action<long, ZPackage>(MapWaypoint.RPC_Pinged));
            }
            if (Minimap.instance == null)
            {
                return;
            }

            // A new map instance means every pin handle is stale, and Sync re-adds them.
            if (_pinOn != Minimap.instance)
            {
                Sync();
            }

            // Backwards, since Remove shrinks the list.
            for (var i = Pings.Count - 1; i >= 0; i--)
            {
                var m = Pings[i];
                var age = Time.time - m.At;
                if (age >= PingLife)
                {
                    Remove(m);
                    continue;
                }

                if (m.Pin != null && m.Pin.m_iconElement != null)
                {
                    // Alpha is recomputed every tick for the fade. The guild tint applies only
                    // while the player is still in a guild; otherwise the pin is white.
                    m.Pin.m_iconElement.color = m.Guild && Guilds.GuildClient.InGuild
                        ? new Color(GuildTint.r, GuildTint.g, GuildTint.b, AlphaOf(m))
                        : new Color(1f, 1f, 1f, AlphaOf(m));
                }
            }
        }
    }
}
