using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Raids;
using ValheimMMO.Server.Instances;

namespace ValheimMMO.Dungeons
{
    // the built dungeons: layouts shipped as dungeons_built.json (or an admin override's copy),
    // built as RaidGeometry vaults under their own ids, with one instance host per copy.
    public static class DungeonBuilt
    {
        public const string Kind = "built";
        // the pieces' ids' prefix, under which RaidGeometry builds them
        public const string LayoutPrefix = "d5_";
        // the RPCs a built dungeon adds
        public const string EnterRpc = "ValheimMMO_D5BuiltEnter";
        public const string ReplyRpc = "ValheimMMO_D5BuiltReply";
        // the least height a layout may sit at, so an interior is out of building range
        public const float MinHeight = 3100f;

        private static DungeonDb _synced;
        private static ZRoutedRpc _registeredOn;

        public static bool IsBuilt(DungeonDef d) => d != null && string.Equals(d.host, Kind, System.StringComparison.OrdinalIgnoreCase);
        // where the entrance is, taken from the layout
        public static Vector3 EntranceOf(DungeonDef d) => RaidDefs.Entrance(d.layout);

        // --- the enabled built dungeons ------------------------------------------------------
        public static IEnumerable<DungeonDef> All => DungeonData.Enabled.Where(d => IsBuilt(d) && d.layout != null);

        // the built dungeons, added to the ones already loaded: an admin override's
        // dungeons_built.json beside the override file, else the packaged one.
        public static void LoadExtra(DungeonDb db, string overridePath)
        {
            try
            {
                string dir = string.IsNullOrEmpty(overridePath) ? null : Path.GetDirectoryName(overridePath);
                string over = dir == null ? null : Path.Combine(dir, "dungeons_built.json");
                string text = null;
                if (over != null && DataFiles.UseOverride(over))
                    text = File.ReadAllText(over);
                else
                {
                    using (Stream s = typeof(DungeonBuilt).Assembly.GetManifestResourceStream("ValheimMMO.dungeons_built.json"))
                    {
                        if (s != null) using (StreamReader r = new StreamReader(s)) text = r.ReadToEnd();
                    }
                }
                if (text != null)
                    foreach (DungeonDef d in JsonConvert.DeserializeObject<DungeonDb>(text)?.dungeons ?? new List<DungeonDef>())
                        if (!db.dungeons.Any(x => string.Equals(x.id, d.id, System.StringComparison.OrdinalIgnoreCase))) db.dungeons.Add(d);
            }
            catch (System.Exception e) { Plugin.Log.LogError("Dungeons: could not read dungeons_built.json: " + e.Message); }
            // each built dungeon's layout gets its own id and settings
            foreach (DungeonDef d in db.dungeons.Where(IsBuilt)) Prepare(d);
        }

        // an admin's reload: the layout files read again and applied to the loaded dungeons
        // and their hosts' copies. Returns the layouts updated.
        public static int ReloadLayouts(string overridePath)
        {
            DungeonDb fresh = new DungeonDb();
            LoadExtra(fresh, overridePath);
            int n = 0;
            foreach (DungeonDef f in fresh.dungeons.Where(x => IsBuilt(x) && x.layout != null))
            {
                DungeonDef d = DungeonData.Get(f.id);
                if (d == null || !IsBuilt(d)) continue;
                d.layout = f.layout;
                Prepare(d);
                n++;
            }
            foreach (DungeonServer.Host h in DungeonServer.Hosts.Where(h => h.Built != null))
                h.Built.Layout = h.Def.layout;
            _synced = null;
            Sync();
            return n;
        }

        // a layout is its own raid map, under its own id; the dungeon's name and how many
        // copies it gets are the dungeon's
        private static void Prepare(DungeonDef d)
        {
            VaultLayout l = d.layout;
            if (l == null) return;
            l.id = LayoutPrefix + d.id;
            l.name = d.name;
            l.copies = Mathf.Max(1, d.copies);
            if (l.anchor == null) l.anchor = new AnchorDef();
            if (!string.IsNullOrEmpty(d.anchorCamp)) l.anchor.camp = d.anchorCamp;
        }

        // The check on a built dungeon's layout, doors, packs and bosses. Returns the
        // problems; empty is clean.
        public static List<string> Problems(DungeonDef d)
        {
            List<string> list = new List<string>();
            if (!IsBuilt(d)) return list;
            VaultLayout l = d.layout;
            if (l == null) { list.Add(d.id + ": host 'built' needs a layout"); return list; }
            if (l.rooms.Count == 0) { list.Add(d.id + ": the layout has no rooms"); return list; }
            if (l.height < MinHeight) list.Add(string.Format(
                "{0}: layout height {1} must be at least {2} (an interior, out of building range)",
                d.id, l.height, MinHeight));
            // the doors: each layout gate must be one of the dungeon's doors, in the same place,
            // and each door must have a gate
            foreach (GateDef g in l.gates)
            {
                DungeonDoorDef j = d.doors?.FirstOrDefault(x => x.id == g.id);
                if (j == null) list.Add(d.id + ": layout gate '" + g.id + "' is not one of the dungeon's doors");
                else if (g.room != j.room || g.side != j.side) list.Add(d.id + ": layout gate '" + g.id + "' is not where its door is");
            }
            foreach (DungeonDoorDef door in d.doors ?? new List<DungeonDoorDef>())
                if (l.gates.All(g => g.id != door.id))
                    list.Add(d.id + ": door '" + door.id + "' has no layout gate (run gen_built_dungeons.py)");
            if (l.rooms.Select(r => r.id).Distinct().Count() != l.rooms.Count)
                list.Add(d.id + ": room ids must be unique");
            if (!l.rooms.Any(r => r.Contains(l.entry.x, l.entry.z, -0.5f)))
                list.Add($"{d.id}: the entry ({l.entry.x}, {l.entry.z}) is in no room");
            foreach (PointDef e in l.exits) if (!l.rooms.Any(r => r.Contains(e.x, e.z, -0.5f)))
                list.Add($"{d.id}: exit ({e.x}, {e.z}) is in no room");
            if (l.exits.Count == 0) list.Add(d.id + ": no exit pad");
            // a layout's id must not collide with a raid's
            if (RaidDefs.All.Any(r => r.id == l.id))
                list.Add(d.id + ": layout id " + l.id + " is a raid's");
            // each pack and boss: its spot inside its room
            List<Vector2> boss = new List<Vector2>();
            List<KeyValuePair<string, Vector2>> trash = new List<KeyValuePair<string, Vector2>>();
            foreach (PackDef p in d.trash)
            {
                if (Check(l, p.room, p.x, p.z, d.id + "/" + p.id, list, out Vector2 at)) trash.Add(new KeyValuePair<string, Vector2>(p.id, at));
            }
            foreach (BossDef b in d.bosses)
                if (Check(l, b.room, b.x, b.z, d.id + "/" + b.id, list, out Vector2 at)) boss.Add(at);

            // a boss's room holds no other creatures, which would pull the boss
            List<string> creatureRooms = d.trash.Select(p => p.room)
                .Concat(d.bosses.Select(b => b.room)).Where(r => r != null).ToList();
            foreach (string room in d.bosses.Select(b => b.room).Where(r => r != null))
                if (creatureRooms.Count(r => r == room) > 1)
                    list.Add(d.id + ": boss room '" + room + "' has other creatures in it (they'd pull the boss)");
            foreach (string problem in RaidDefs.CheckLayout(l, boss)) list.Add(problem);

            // solid decor kept clear of the packs, and each dais (with its ramps) inside its room,
            // out of the doorways and clear of creatures, the entry and the exit pads
            foreach (RoomDef room in l.rooms) foreach (DecorDef dd in room.decor)
            {
                if (!dd.solid || string.IsNullOrEmpty(dd.prefab) || dd.at == "ceiling") continue;
                foreach (Vector2 ps in RaidDefs.DecorPoints(dd))
                foreach (KeyValuePair<string, Vector2> tr in trash)
                    if (Vector2.Distance(new Vector2(room.x + ps.x, room.z + ps.y), tr.Value) < 4f)
                        list.Add($"{d.id}/{room.id}: solid decor '{dd.prefab}' within 4 m of pack {tr.Key}");
            }
            foreach (RoomDef room in l.rooms) foreach (DaisDef dd in room.daises)
            {
                Vector2 m = new Vector2(room.x + dd.x, room.z + dd.z);
                string what = $"{d.id}/{room.id}: dais at ({dd.x}, {dd.z})";
                float reach = Mathf.Max(dd.w, dd.d) / 2f + dd.run + 1f;
                if (Mathf.Abs(dd.x) + dd.w / 2f + dd.run > room.w / 2f + 0.01f
                    || Mathf.Abs(dd.z) + dd.d / 2f + dd.run > room.d / 2f + 0.01f)
                    list.Add(what + " (and its ramps) does not fit in the room");
                if (RaidDefs.InDoorway(l, m.x, m.y)
                    || boss.Any(p => Vector2.Distance(m, p) < reach + 3f)
                    || trash.Select(p => p.Value).Any(p => Vector2.Distance(m, p) < reach + 3f))
                    list.Add($"{what} is in a doorway's path or near where creatures stand");
                if (l.exits.Any(e => Vector2.Distance(m, new Vector2(e.x, e.z)) < reach)
                    || Vector2.Distance(m, new Vector2(l.entry.x, l.entry.z)) < reach)
                    list.Add($"{what} is on the entry or an exit pad");
            }
            return list;
        }

        // a pack/boss spot must sit in a real room of the layout, off its wall; a problem list + the layout position
        private static bool Check(VaultLayout l, string roomId, float x, float z, string what, List<string> list, out Vector2 at)
        {
            at = Vector2.zero;
            RoomDef room = string.IsNullOrEmpty(roomId) ? null : l.Room(roomId);
            if (room == null) { list.Add(what + ": room '" + roomId + "' not in the layout (a built dungeon places every pack and boss in a room)"); return false; }
            at = new Vector2(room.x + x, room.z + z);
            if (!room.Contains(at.x, at.y, -2.0f)) list.Add($"{what}: spot ({x}, {z}) is not well inside room '{roomId}'");
            return true;
        }

        // --- routing--------------------------------------------------------------------------
        public static void Tick()
        {
            Sync();
            ZNet net = ZNet.instance;
            if (net == null || ZRoutedRpc.instance == null)
            {
                _registeredOn = null;
                return;
            }
            // the RPCs are registered again on each new routing instance
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                DungeonBuiltClient.RegisterRpcs(_registeredOn);
                if (net.IsServer()) _registeredOn.Register<ZPackage>(EnterRpc, RPC_Enter);
            }
            if (Player.m_localPlayer != null) DungeonBuiltClient.Tick();
        }

        // The built dungeons' layouts in RaidGeometry, given again from the enabled dungeons
        // each time DungeonData.Db changes.
        public static void Sync()
        {
            if (_synced == DungeonData.Db) return;
            _synced = DungeonData.Db;
            RaidGeometry.Layouts.Clear();
            foreach (DungeonDef d in All)
            {
                Prepare(d); // a reloaded layout keeps its ids and counts
                RaidGeometry.Layouts.Add(d.layout);
            }
        }

        // --- the instances (server side) ------------------------------------------------------
        public static void AddHosts(DungeonDef d, List<DungeonServer.Host> hosts)
        {
            if (d.layout == null) { Plugin.Log.LogWarning("Dungeons: " + d.name + " is built but has no layout"); return; }
            Prepare(d);
            Vector3 entrance = RaidDefs.Entrance(d.layout);
            // one instance per copy
            for (int i = 0; i < d.layout.copies; i++)
            {
                RaidDefs.Bounds(d.layout, i, out Vector3 c, out float radius);
                hosts.Add(new DungeonServer.Host
                {
                    Def = d, Index = i, Key = $"{Kind}:{d.id}:{i}",
                    Position = entrance, LocationName = Kind,
                    GeneratorPos = c + Vector3.up, InteriorRadius = radius,
                    Built = new Copy { Def = d, Layout = d.layout, Index = i }
                });
            }
            foreach (DungeonServer.Host h in hosts.Where(x => x.Def == d)) DungeonChests.CloseDoors(h);
            Plugin.Log.LogInfo($"Dungeons: {d.name} built from pieces, {d.layout.copies} copies, entrance ({entrance.x:0}, {entrance.z:0}) by {d.anchorCamp}");
        }

        // --- the objects inside a copy ----------------------------------------------------------
        private static readonly List<ZDO> Found = new List<ZDO>();
        public static List<ZDO> Zdos(DungeonServer.Host h)
        {
            List<ZDO> zdos = new List<ZDO>();
            if (ZDOMan.instance == null || h.Built == null) return zdos;
            RaidDefs.Bounds(h.Built.Layout, h.Built.Index, out Vector3 c, out float radius);
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(c),
                new SimulationDistance(Mathf.CeilToInt(radius / 64f) + 1, 0, false), Found, null);
            zdos.AddRange(Found.Where(z => h.Inside(z.GetPosition())));
            return zdos;
        }

        // where a pack or boss spawns in a copy: the world spot and how far they spread
        public static bool Spot(DungeonServer.Host h, string roomId, float x, float z, out Vector3 center, out float spread)
        {
            center = Vector3.zero; spread = 2f;
            VaultLayout l = h.Built?.Layout;
            RoomDef room = l != null && roomId != null ? l.Room(roomId) : null;
            if (room == null) { Plugin.Log.LogWarning($"Dungeons: {h.Def.name}: room '{roomId}' not in the layout"); return false; }
            center = RaidDefs.ToWorld(l, h.Built.Index, room.x + x, room.z + z, 0.5f);
            spread = Mathf.Clamp(Mathf.Min(room.w, room.d) * 0.5f - 1.5f, 0.5f, 2.5f); // keep them off the walls
            return true;
        }

        private static Vector3? PositionOf(long peer) =>
            DungeonServer.OnlinePlayers().FirstOrDefault(p => p.Peer == peer)?.Pos;

        private static void RPC_Enter(long sender, ZPackage pkg)
        {
            string id = "";
            string message;
            bool ok = false;
            DungeonServer.Host host = null;
            try
            {
                id = pkg.ReadString();
                int level = pkg.ReadInt();
                string cls = pkg.ReadString();
                bool raid = pkg.ReadBool();
                List<string> roster = pkg.ReadString().Split(new[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries).Take(10).ToList();
                DungeonDef d = DungeonData.Get(id);
                string name = DungeonServer.NameOf(sender);
                Vector3? pos = PositionOf(sender);
                if (d == null || !IsBuilt(d) || d.layout == null) message = "No such dungeon.";
                else if (!DungeonServer.Enabled) message = "Dungeons are closed on this realm.";
                else if (!pos.HasValue || pos.Value.y > 3000f || Utils.DistanceXZ(pos.Value, RaidDefs.Entrance(d.layout)) > d.layout.entranceRadius + 12f)
                    message = "Stand at the entrance of " + d.name + " to enter.";
                // an instance server admits through its own runs; otherwise the request may be
                // routed to another server, else a copy here is picked
                else if (Instances.IsInstance)
                    ok = InstanceRuns.Enter(sender, d, out host, out message);
                else if (InstanceRoute.Door(sender, d, name, level, cls, raid, roster, out message))
                    ok = false;
                else ok = TryEnter(d, name, level, cls, raid, roster, out host, out message);
            }
            catch (System.Exception e)
            {
                message = "The dungeon could not answer.";
                Plugin.Log.LogWarning($"Dungeons: bad built-dungeon request from {sender}: {e.Message}");
            }
            Reply(sender, ok, message, id, host);
        }

        public static void Reply(long peer, bool ok, string message, string id, DungeonServer.Host host)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(ok);
            pkg.Write(message ?? "");
            pkg.Write(id ?? "");
            pkg.Write(host != null ? host.Index : -1); // the copy's index
            VaultLayout l = host != null ? host.Built?.Layout : null;
            pkg.Write(l != null ? RaidDefs.ToWorld(l, host.Index, l.entry.x, l.entry.z, 1.5f) : Vector3.zero);
            pkg.Write(l != null ? RaidDefs.Yaw(l) + l.entry.yaw : 0f);
            // an admitted player's copy is made sure to be built
            if (ok && l != null) RaidGeometry.EnsureBuilt(l, host.Index);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, pkg);
        }

        // the local-client path doesn't cross the wire; the host checks the spot and picks a copy
        public static void EnterLocal(long sender, DungeonDef d, string name, int level, string cls, bool raid, List<string> roster)
        {
            Vector3? pos = PositionOf(sender);
            DungeonServer.Host host = null;
            string message;
            bool ok = false;
            if (!pos.HasValue || pos.Value.y > 3000f || Utils.DistanceXZ(pos.Value, RaidDefs.Entrance(d.layout)) > d.layout.entranceRadius + 12f)
                message = "Stand at the entrance of " + d.name + " to enter.";
            else ok = TryEnter(d, name, level, cls, raid, roster, out host, out message);
            Reply(sender, ok, message, d.id, host);
        }

        // the copy already holding one of these players, a party's or their own; else the next
        // empty copy, or say they're all busy
        public static bool TryEnter(DungeonDef d, string name, int level, string cls, bool raid, List<string> roster,
            out DungeonServer.Host host, out string message)
        {
            List<DungeonServer.Host> hosts = DungeonServer.HostsOf(d).ToList();
            host = null;
            if (hosts.Count == 0) { message = d.name + " isn't ready yet. Try again in a moment."; return false; }
            // a player already in one of the copies joins it
            host = hosts.FirstOrDefault(h => h.Run?.Find(name) != null)
                // someone from this party is mid-run in one
                ?? hosts.FirstOrDefault(h => h.Run != null && h.Run.Members.Any(m => Partied(name, m.Name, roster)))
                // else the next empty copy
                ?? hosts.FirstOrDefault(h => h.Run == null);
            if (host == null) { message = DungeonServer.AllBusy(d, name, hosts.Count); return false; }
            bool ok = DungeonServer.TryEnter(host, name, level, cls, raid, roster, out message);
            if (ok) message = $"Copy {host.Index + 1}. " + message; // which of the dungeon's copies this is
            else host = null;
            return ok;
        }

        private static bool Partied(string name, string other, List<string> roster) =>
            ZNet.instance != null && ZNet.instance.IsDedicated()
                ? Territory.PartyRegistry.SameParty(name, other)
                : roster.Any(r => DungeonServer.Same(r, other));

        // --- state -----------------------------------------------------------------------
        // What a host's copy is built from: the dungeon, its layout and the copy's index.
        public class Copy
        {
            public DungeonDef Def;
            public VaultLayout Layout;
            public int Index;
            public bool Loaded => RaidGeometry.HasCopy(Layout.id, Index);
            public bool Inside(Vector3 p) => RaidDefs.Inside(Layout, Index, p, 2f);
        }
    }
}
