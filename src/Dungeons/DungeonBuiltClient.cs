/*
 * Runs the client side of built dungeon instances. Tick polls the local player's position every
 * half second. It forces each instance's environment, drops a player falling above a copy onto its
 * entry, handles exits, returns a spirit whose corpse lies inside, and requests entry at an
 * entrance. Request sends the dungeon id, level, class, raid flag and non-simulated member names
 * over a routed RPC. RPC_Reply shows the answer, builds the copy's geometry and teleports; a
 * refused teleport leaves a pending target that Tick retries for 15 seconds. Shared static
 * timestamps throttle requests to one per 4 seconds, and 10 seconds after a refusal.
 */
using System.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Party;
using ValheimMMO.Raids;
using ValheimMMO.Social;
using ValheimMMO.World;

namespace ValheimMMO.Dungeons
{
    public static class DungeonBuiltClient
    {
        /// <summary>
        /// The reply handler reads fields in a fixed order, so the server's write order must match
        /// RPC_Reply exactly.
        /// </summary>
        public static void RegisterRpcs(ZRoutedRpc rpc) =>
            rpc.Register<ZPackage>("ValheimMMO_D5BuiltReply", RPC_Reply);

        // Where a point falls inside one of these instances
        public static bool Find(Vector3 pos, out DungeonDef dungeon, out int copy)
        {
            dungeon = null;
            copy = -1;
            // Any point below 3000 units is rejected before a single layout is tested.
            if (pos.y < 3000f) return false;
            // The first dungeon and copy whose Inside test passes with a 2-unit margin wins, in
            // the order of DungeonBuilt.All.
            foreach (var d in DungeonBuilt.All)
            {
                for (int i = 0; i < d.layout.copies; i++)
                    if (RaidDefs.Inside(d.layout, i, pos, 2f))
                    {
                        dungeon = d; copy = i;
                        return true;
                    }
            }
            return false;
        }

        // Horizontal membership, ignoring height.
        static bool FindXZ(Vector3 pos, out DungeonDef dungeon, out int copy)
        {
            dungeon = null;
            copy = -1;
            foreach (var d in DungeonBuilt.All)
            {
                for (int i = 0; i < d.layout.copies; i++)
                {
                    // Rooms are tested on the local x and y pair only, so a match holds anywhere
                    // in the vertical column over a copy.
                    var loc = RaidDefs.ToLocal(d.layout, i, pos);
                    if (d.layout.rooms.Any(r => r.Contains(loc.x, loc.y, 2f))) { dungeon = d; copy = i; return true; }
                }
            }
            return false;
        }

        // The closest entrance within range
        public static DungeonDef EntranceNear(Vector3 pos, float within) =>
            DungeonBuilt.All.Select(d => new { d, dist = Utils.DistanceXZ(pos, RaidDefs.Entrance(d.layout)) })
                .Where(x => x.dist <= within).OrderBy(x => x.dist).Select(x => x.d).FirstOrDefault();

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null) return;

            // A refused entry retries until it lands or runs out of time.
            if (_enterAt.HasValue && !p.IsTeleporting())
            {
                // Nothing is retried while a teleport is running; the pending entry clears once a
                // retry starts or when _enterUntil passes.
                if (Time.time >= _enterUntil || p.TeleportTo(_enterAt.Value, Quaternion.Euler(0f, _enterYaw, 0f), false))
                    _enterAt = null;
            }

            // Entering is a discrete jump - a modest poll is plenty.
            if (Time.time < _next) return;
            // Everything below this point runs at most twice a second.
            _next = Time.time + 0.5f;

            Vector3 pos = p.transform.position;
            bool inside = Find(pos, out DungeonDef d, out int copy);

            // The instance's own sky.
            ForceEnvironment(inside ? d : null, copy, pos);

            // Falling through the space above a copy: drop onto its entry.
            if (pos.y > 1000f && FindXZ(pos, out var xd, out int xi))
            {
                RaidGeometry.EnsureBuilt(xd.layout, xi);  // keep the geometry built while over it
                var l = xd.layout;
                // Taking a layout height of 3500, the drop fires between 3100 and 3470. The player
                // must also fall faster than 5 units per second and not already count as inside.
                // The target is the entry point raised 1.5 units.
                if (!inside && !p.IsTeleporting() && !p.IsDead() && pos.y > l.height - 400f
                    && pos.y < l.height - 30f && p.GetVelocity().y < -5f)
                    p.TeleportTo(RaidDefs.ToWorld(l, xi, l.entry.x, l.entry.z, 1.5f), p.transform.rotation, false);
            }

            // Exits use full 3D distance under 2 units. Inside an instance the method always
            // returns here, so spirit and entrance handling never run there.
            if (inside)
            {
                // Standing on an exit leaves the instance.
                foreach (var ex in d.layout.exits)
                    if (Vector3.Distance(pos, RaidDefs.ToWorld(d.layout, copy, ex.x, ex.z, 0f)) < 2f)
                    {
                        Leave(p, "You leave " + d.name + ".");
                        break;
                    }
                return;
            }

            // A spirit whose body lies inside is set down at the entrance, outside.
            if (p.IsDead() || p.IsTeleporting() || DeathSystem.Arriving(p)) return;
            if (DeathSystem.IsSpirit(p))
            {
                Vector3? corpse = DeathSystem.Corpse(p);
                if (corpse.HasValue)
                {
                    Vector3 c = corpse.Value;
                    if (Find(c, out DungeonDef cd, out int ci))
                    {
                        // Rounding the corpse's x and z to whole units gives one key per corpse,
                        // so each corpse triggers one return. A later corpse elsewhere gets a new
                        // key.
                        string key = $"{c.x:0},{c.z:0}";
                        Vector3 cdraw = RaidDefs.Entrance(cd.layout);
                        if (_spiritReturnedFor != key && Utils.DistanceXZ(pos, cdraw) > 150f)
                        {
                            _spiritReturnedFor = key;
                            bool zl = ZoneSystem.instance.IsZoneLoaded(cdraw);
                            // The last argument asks for a distant teleport when the entrance zone
                            // is not loaded. The return only happens when the spirit is more than
                            // 150 units from that entrance horizontally.
                            p.TeleportTo(RaidClient.OutsidePoint(cd.layout), Quaternion.Euler(0f, RaidDefs.Yaw(cd.layout), 0f), !zl);
                            p.Message(MessageHud.MessageType.Center, "The Valkyrie sets you down at the entrance of " + cd.name + ". Your body lies inside.");
                        }
                    }
                }
            }

            // An entrance matches within its entranceRadius horizontally and 6 units vertically.
            // The loop breaks on the first match even when throttling skips the request.
            foreach (var dd in DungeonBuilt.All)
            {
                Vector3 door = RaidDefs.Entrance(dd.layout);
                if (Utils.DistanceXZ(pos, door) > dd.layout.entranceRadius) continue;
                if (Mathf.Abs(pos.y - door.y) > 6f) continue;
                if (Time.time - _refusedAt >= 10f && Time.time - _askedAt >= 4f) Request(dd);
                break;
            }
        }

        static void ForceEnvironment(DungeonDef d, int copy, Vector3 pos)
        {
            // Clearing the cache when EnvMan is missing makes the environment get reapplied once
            // it exists again.
            if (EnvMan.instance == null) { _forcedEnv = null; return; }
            // An empty want clears any forced environment. The room's tag list takes priority and
            // the layout's is the fallback. For "Crypt | Misty", "Crypt" is used if it exists,
            // otherwise "Misty".
            string want = "";
            if (d != null)
            {
                var room = RaidDefs.RoomAt(d.layout, copy, pos, 1f);
                var env = string.IsNullOrEmpty(room?.environment) ? d.layout.environment ?? "" : room.environment;
                // First tag that exists in the world, same as the Raid client
                want = env.Split('|').Select(n => n.Trim()).FirstOrDefault(n => n.Length > 0 && RaidClient.HasEnvironment(n)) ?? "";
            }
            // A null cache means nothing is forced, so it compares as an empty string.
            // SetForceEnvironment is called only when the wanted value changes.
            if (want == (_forcedEnv ?? "")) return;
            EnvMan.instance.SetForceEnvironment(want);
            _forcedEnv = want.Length > 0 ? want : null;
        }

        public static void Request(DungeonDef d)
        {
            Player p = Player.m_localPlayer;
            if (p == null || d == null || ZRoutedRpc.instance == null) return;
            // The 4-second spacing in Tick is measured from this timestamp, whether or not a reply
            // ever arrives.
            _askedAt = Time.time;
            Mythic.SendPick();
            ZPackage pkg = new ZPackage();
            pkg.Write(d.id);
            pkg.Write(ProgressionData.Get(p).Level);
            pkg.Write(ProgressionData.Get(p).ClassId ?? "");
            pkg.Write(PartyManager.IsRaid);
            // Names are joined with '|'; an empty party sends an empty string.
            pkg.Write(string.Join("|", PartyManager.Members.Where(m => !m.Simulated).Select(m => m.Name).ToArray()));
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_D5BuiltEnter", pkg);
        }

        static void RPC_Reply(long sender, ZPackage pkg)
        {
            bool ok = pkg.ReadBool();
            string text = pkg.ReadString();
            string id = pkg.ReadString();
            int copy = pkg.ReadInt();
            Vector3 point = pkg.ReadVector3();
            float yaw = pkg.ReadSingle();
            DungeonClient.LastReplyOk = ok;
            DungeonClient.LastReply = text;
            Player p = Player.m_localPlayer;
            Show(text);
            // The reply text is shown even on refusal, and a refusal starts the 10-second
            // cooldown.
            if (!ok) { _refusedAt = Time.time; return; }
            DungeonDef d = DungeonData.Get(id);
            // An unknown id, a missing layout or a negative copy stops here, before Entered is
            // counted.
            if (p == null || d?.layout == null || copy < 0) return;
            Entered++;
            RaidGeometry.EnsureBuilt(d.layout, copy);

            // A refused teleport is retried from Tick for a while.
            bool teleporting = p.TeleportTo(point, Quaternion.Euler(0f, yaw, 0f), false);
            Plugin.Log.LogInfo($"Dungeons: entering {d.name} copy {copy + 1}: teleport to {point} {(teleporting ? "started" : "refused, retrying")}");
            if (!teleporting) { _enterAt = point; _enterYaw = yaw; _enterUntil = Time.time + 15f; }
        }

        public static bool Leave(Player p, string why = null)
        {
            if (p == null || ZoneSystem.instance == null) return false;

            Vector3 pos = p.transform.position;
            // Leaving also works while falling: above 1000 units and horizontally over a copy
            // counts, even outside Find's volume.
            if (!Find(pos, out var d, out int copy)) { if (pos.y <= 1000f || !FindXZ(pos, out d, out copy)) return false; }
            if (d?.layout == null) return false;

            try
            {
                Vector3 out_ = RaidDefs.Entrance(d.layout);
                // The player is set down facing the opposite of the entrance yaw. A distant
                // teleport is requested when the entrance zone is unloaded.
                p.TeleportTo(RaidClient.OutsidePoint(d.layout), Quaternion.Euler(0f, RaidDefs.Yaw(d.layout) + 180f, 0f),
                    !ZoneSystem.instance.IsZoneLoaded(out_));
                if (!string.IsNullOrEmpty(why) && MessageHud.instance != null)
                    p.Message(MessageHud.MessageType.Center, why);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Leaving {d.id} failed: {e}");
                // A failed teleport is logged and returns false without counting toward Left.
                return false;
            }
            Left++;
            return true;
        }

        static void Show(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            ClientChat.Show(DungeonClient.Log, NoteColor, text);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        const string NoteColor = "#ff9933";
        public static int Entered, Left;
        /// <summary>
        /// The -100 starting values let the first entrance request pass both cooldowns at once.
        /// </summary>
        static float _askedAt = -100f, _refusedAt = -100f, _next;
        static Vector3? _enterAt;
        static float _enterYaw;
        static float _enterUntil;

        // Environment forced inside the instance
        static string _forcedEnv;

        // Corpse position the spirit was already returned for, so it fires once
        static string _spiritReturnedFor;
    }
}
