/*
 * Places PvP zones in the world on the server, sends them to every client, and on each client
 * drives the enter and leave messages, map pins, border props and a HUD line. ServerTick waits for
 * the start temple, the camps and, for a while, the world's location list. PlaceAll then searches
 * rings around the temple for each zone's biome, steering clear of camps, raids, dungeons and
 * listed locations, and SendZones broadcasts the result for ReadZones to rebuild All on clients.
 * Version is the shared change counter: every change to All bumps it and clears visuals, and
 * MapPins compares it with its own copy to know when to redraw. Move and Replace let the console
 * override placement until the next restart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Map;
using ValheimMMO.UI;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Pvp
{
    // PvP zones: each zone is placed in its own biome, away from camps, raids, dungeons and boss
    // locations. Inside a zone PvP is always on, and holding the heart in its middle earns honor.
    // The level band and the heart's name come from the zone data.
    public static class PvpZones
    {
        /// <summary>
        /// Id, Name and Radius read straight through to Def, so writing Def.radius (as Move and
        /// ReadZones do) resizes the zone at once.
        /// </summary>
        public class Zone
        {
            public ZoneDef Def;
            public Vector3 Center;
            public string Id { get { return Def.id; } }
            public string Name { get { return Def.name; } }
            public float Radius { get { return Def.radius; } }
            // where honor for this zone is kept: its heart
            public Vector3 Objective { get { return Center; } }
            /// <summary>
            /// Only horizontal distance counts; height matters only through InteriorHeight. A point
            /// 1900 units above the centre is inside, one at 2001 is not, and a point exactly on
            /// the radius is outside.
            /// </summary>
            public bool Contains(Vector3 p) { return p.y < InteriorHeight && Utils.DistanceXZ(p, Center) < Def.radius; }
            /// <summary>
            /// Same test against the heart's own radius, read from Def.objective, which must be
            /// set.
            /// </summary>
            public bool InObjective(Vector3 p) { return p.y < InteriorHeight && Utils.DistanceXZ(p, Center) < Def.objective.radius; }
        }

        // below this height a place is on the surface; above it is the arena interior. Shared so
        // the zone test, the heart test and the border never disagree about what is outdoors.
        public const float InteriorHeight = 2000f;

        /// <summary>
        /// Kept in zone-definition order. At returns the first match, so where zones overlap the
        /// earlier one wins; fixed-position zones and Move are not checked against other zones.
        /// </summary>
        public static readonly List<Zone> All = new List<Zone>();
        // other systems may force PvP at a place through here
        public static readonly List<Func<Vector3, bool>> ExtraForced = new List<Func<Vector3, bool>>();

        /// <summary>
        /// Set once placement or a Move has happened, which stops ServerTick; Reset and Replace
        /// clear it.
        /// </summary>
        static bool _placed;
        /// <summary>
        /// Counts only the ticks that found the location list empty.
        /// </summary>
        static int _placeTries;
        /// <summary>
        /// Time.time before which ServerTick does nothing, giving one attempt every 5 seconds.
        /// </summary>
        static float _nextPlace;
        /// <summary>
        /// The zone this client stood in at the last check, or null.
        /// </summary>
        static Zone _current;
        /// <summary>
        /// Time.time of the next zone check, 0.25 s apart.
        /// </summary>
        static float _nextCheck;
        // bumped whenever the zone list changes, so pins and props are rebuilt
        public static int Version;

        // location prefixes a zone never sits on; the strict list is dropped when no place is
        // found with it
        static readonly string[] AlwaysAvoid = { "StartTemple", "Eikthyrnir", "GDKing", "Bonemass",
            "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntrance", "FaderLocation",
            "Vendor_BlackForest", "Hildir_camp",
            "BogWitch", "Crypt", "SunkenCrypt", "MountainCave", "Mistlands_DvergrTownEntrance",
            "CharredFortress" };
        /// <summary>
        /// Added to AlwaysAvoid only in the first, strict search pass.
        /// </summary>
        static readonly string[] StrictAvoid = { "GoblinCamp", "Morgen", "Ashlands_Fortress",
            "TrollCave", "CharredRuins" };
        /// <summary>
        /// Linear scan; returns the first zone containing the point, or null when none does.
        /// </summary>
        public static Zone At(Vector3 p)
        {
            for (int i = 0; i < All.Count; i++) if (All[i].Contains(p)) return All[i];
            return null;
        }
        /// <summary>
        /// Null when no placed zone has that id.
        /// </summary>
        public static Zone Get(string id) { return All.FirstOrDefault(z => z.Id == id); }

        // PvP is on wherever a zone is, or wherever another system forces it
        public static bool ForcedAt(Vector3 p) { return At(p) != null || ExtraForced.Any(f => { try { return f(p); } catch { return false; } }); }

        // ---- world setup / restart (server) ----

        public static void Reset()
        {
            // Clearing _placed makes ServerTick place again; _nextPlace is left alone, so the next
            // try still waits out its 5 s.
            _placed = false; _placeTries = 0; _current = null;
            // With nothing placed and no props spawned there is nothing to tear down, so Version
            // is left alone and the pins keep their state.
            if (All.Count == 0 && Props.Count == 0) return;
            All.Clear(); ClearVisuals(); Version++;
        }
        // places the zones once the start temple and the camps are known, then sends them to
        // everyone
        public static void ServerTick()
        {
            // Placement runs at most once per reset, at most every 5 seconds until it succeeds.
            if (_placed || Time.time < _nextPlace) return;
            // A missing config entry counts as enabled.
            if (PvpSystem.ZonesEnabled != null && !PvpSystem.ZonesEnabled.Value) return;
            // The timer is set before the readiness checks, so each failed check below is retried
            // 5 s later.
            _nextPlace = Time.time + 5f;
            if (WorldGenerator.instance == null || ZoneSystem.instance == null) return;
            Vector3 start; if (!WorldUtil.TryGetStartTemple(out start)) return;
            if (Camps.All.Count == 0) return;
            bool forts = ZoneSystem.instance.GetLocationList().Any();
            // With an empty location list the tick returns 11 times and places on the 12th, about
            // a minute later, working without location avoidance.
            if (!forts && ++_placeTries < 12) return; // give the world's locations a few moments
            // Set before PlaceAll, so a run that finds no spot for some zones is not retried.
            _placed = true;
            PlaceAll(start);
            // Peer 0 means broadcast to all.
            SendZones(0);
        }
        static void PlaceAll(Vector3 start)
        {
            All.Clear();
            Stopwatch sw = Stopwatch.StartNew();
            // Both lists are built once and grow with each placed zone, so later zones keep clear
            // of earlier ones in either pass.
            var avoidBoth = Avoid(true);
            var avoidPlain = Avoid(false);
            foreach (ZoneDef d in PvpData.Db.zones)
            {
                Vector3? pos;
                // a zone with x and z set keeps that spot, only its height is taken from the
                // ground; no search, so no other zone can displace it
                if (Mathf.Abs(d.x) > 0.01f || Mathf.Abs(d.z) > 0.01f)
                {
                    float gy = WorldGenerator.instance.GetHeight(d.x, d.z);
                    pos = new Vector3(d.x, gy, d.z);
                }
                else
                {
                    // A strict pass first and the shorter list only if it fails; each Find scans
                    // the whole distance range, so a fallback costs a second full scan.
                    pos = Find(d, start, avoidBoth);
                    if (pos == null) pos = Find(d, start, avoidPlain);
                }
                // A zone with no spot is skipped; the others are still placed.
                if (pos == null) { Plugin.Log.LogWarning("PvP: no place for " + d.name + " (" + d.biome + ") in this world"); continue; }
                All.Add(new Zone { Def = d, Center = pos.Value });
                // Find tests distance < own radius + this value, so borders stay 100 apart: a
                // 300-radius zone and a 200-radius zone end up at least 600 apart at their
                // centres.
                avoidBoth.Add(new KeyValuePair<Vector3, float>(pos.Value, d.radius + 100f));
                avoidPlain.Add(new KeyValuePair<Vector3, float>(pos.Value, d.radius + 100f));
            }
            // Existing pins and props belong to the old list, so they are dropped and Version
            // bumped to rebuild them.
            ClearVisuals(); Version++;
            Plugin.Log.LogInfo("PvP: zones placed in " + sw.ElapsedMilliseconds + " ms: " + string.Join(", ",
                All.Select(z => string.Format("{0} at ({1:0}, {2:0}) r {3:0}", z.Name, z.Center.x, z.Center.z, z.Radius)).ToArray()));
        }
        // everything a zone must not sit on: camps, raid sites, dungeons, then the location list.
        // The plain pass uses only the shorter list.
        static List<KeyValuePair<Vector3, float>> Avoid(bool strict)
        {
            // Values are clearance from the zone's edge, since Find adds the zone's own radius:
            // 150 for camps and raid entrances, raid bounds plus 50, 100 for dungeon hosts, 60 for
            // matched locations.
            var avoid = new List<KeyValuePair<Vector3, float>>();
            foreach (Camps.Camp c in Camps.All) avoid.Add(new KeyValuePair<Vector3, float>(c.Position, 150f));
            foreach (Raids.RaidDef d in Raids.RaidDefs.All)
            {
                avoid.Add(new KeyValuePair<Vector3, float>(Raids.RaidDefs.Entrance(d), 150f));
                // One bounds circle for each copy of the raid.
                for (int i = 0; i < d.copies; i++)
                {
                    Vector3 c; float r;
                    Raids.RaidDefs.Bounds(d, i, out c, out r);
                    avoid.Add(new KeyValuePair<Vector3, float>(c, r + 50f));
                }
            }
            foreach (Dungeons.DungeonServer.Host h in Dungeons.DungeonServer.Hosts)
                avoid.Add(new KeyValuePair<Vector3, float>(h.Position, 100f));
            // The strict pass uses both name lists, the plain pass only AlwaysAvoid.
            string[] names = strict ? AlwaysAvoid.Concat(StrictAvoid).ToArray() : AlwaysAvoid;
            foreach (ZoneSystem.LocationInstance li in ZoneSystem.instance.GetLocationList())
            {
                // A location with no prefab name matches no prefix and is not avoided.
                string p = li.m_location?.m_prefabName ?? "";
                // Case-insensitive prefix match, so named variants with suffixes are caught too.
                if (names.Any(n => p.StartsWith(n, StringComparison.OrdinalIgnoreCase)))
                    avoid.Add(new KeyValuePair<Vector3, float>(li.m_position, 60f));
            }
            return avoid;
        }
        /// <summary>
        /// Walks rings every 200 units from minDist to maxDist around the origin, with points about
        /// 200 apart on each ring and at least 16. At 1000 that is 2π·1000/200 ≈ 31 points. The
        /// first spot passing every test is returned, so the nearest ring and the +x direction are
        /// tried first.
        /// </summary>
        static Vector3? Find(ZoneDef def, Vector3 origin, List<KeyValuePair<Vector3, float>> avoid)
        {
            WorldGenerator gen = WorldGenerator.instance;
            Heightmap.Biome biome;
            if (!Enum.TryParse(def.biome ?? "", true, out biome)) return null; // a zone has its own biome
            float water = ZoneSystem.instance.m_waterLevel;
            // If minDist is greater than maxDist the loop never runs and the result is null.
            for (float dist = def.minDist; dist <= def.maxDist; dist += 200f)
            {
                int n = Mathf.Max(16, Mathf.RoundToInt(2f * Mathf.PI * dist / 200f));
                for (int i = 0; i < n; i++)
                {
                    float a = i * 2f * Mathf.PI / n;
                    float x = origin.x + Mathf.Cos(a) * dist, z = origin.z + Mathf.Sin(a) * dist;
                    // Measured from world (0,0), not from the temple: a zone of radius 300 must be
                    // centred within 9700 of it.
                    if (new Vector2(x, z).magnitude > 10000f - def.radius) continue; // world edge
                    // Only the centre's biome here; MostlyIn checks the spread across the area.
                    if (gen.GetBiome(x, z, 0.02f, false) != biome) continue;
                    float h = gen.GetHeight(x, z);
                    if (h < water + 2f) continue; // too close to the water
                    Vector3 at = new Vector3(x, h, z);
                    // Cheap single-point tests come first; Flat and MostlyIn sample dozens of
                    // points each.
                    if (ZoneSystem.IsLavaPreHeightmap(at, 0.6f)) continue;
                    if (!Flat(gen, x, z, h) || !MostlyIn(gen, biome, x, z, def.radius, water)) continue;
                    bool crowded = false;
                    // Crowded when the centre is closer than own radius plus the entry's clearance
                    // to any entry.
                    foreach (var a2 in avoid) if (Utils.DistanceXZ(a2.Key, at) < def.radius + a2.Value) { crowded = true; break; }
                    if (!crowded) return at;
                }
            }
            return null;
        }
        // flat ground without lava around the centre
        static bool Flat(WorldGenerator gen, float x, float z, float h)
        {
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                for (float r = 6f; r <= 18f; r += 6f)
                {
                    float px = x + Mathf.Cos(a) * r, pz = z + Mathf.Sin(a) * r;
                    if (Mathf.Abs(gen.GetHeight(px, pz) - h) > 3f) return false;
                    if (ZoneSystem.IsLavaPreHeightmap(new Vector3(px, h, pz), 0.6f)) return false;
                }
            }
            return true;
        }
        /// <summary>
        /// 32 samples, 16 at half the radius and 16 at 95%. Each counts if it is in the biome and
        /// above water (no 2-unit margin here). 80% of 32 is 25.6, so 26 must pass.
        /// </summary>
        static bool MostlyIn(WorldGenerator gen, Heightmap.Biome biome, float x, float z, float radius, float water)
        {
            int ok = 0, n = 0;
            foreach (float frac in new float[] { 0.5f, 0.95f })
                for (int i = 0; i < 16; i++)
                {
                    float a = i * Mathf.PI / 8f;
                    float px = x + Mathf.Cos(a) * radius * frac, pz = z + Mathf.Sin(a) * radius * frac;
                    n++; if (gen.GetBiome(px, pz, 0.02f, false) == biome && gen.GetHeight(px, pz) > water) ok++;
                }
            return ok >= n * 0.8f; // mostly that biome and mostly land
        }

        // moving a zone (server): the console moves one zone by id and everyone hears it.
        // Nothing is saved anywhere: restart the server and the zones are placed as ever.
        public static Zone Move(string id, Vector3 center, float radius = 0)
        {
            // An id known to the zone data but not placed is created here and gets its Center
            // below; an unknown id throws.
            Zone z = Get(id);
            if (z == null)
            {
                ZoneDef d = PvpData.Zone(id);
                if (d == null) throw new ArgumentException("no such zone");
                z = new Zone { Def = d };
                All.Add(z);
            }
            // a zone may also be resized in the same step; Replace puts the radius back
            if (radius > 0)
            {
                // Only the first resize records the original, so after several resizes Replace
                // still restores the data value.
                if (!OriginalRadius.ContainsKey(id)) OriginalRadius[id] = z.Def.radius;
                z.Def.radius = radius;
            }
            // A y of exactly 0 means "use the ground height", so a centre at true height 0 can't
            // be given.
            if (WorldGenerator.instance != null && center.y == 0f)
                center.y = WorldGenerator.instance.GetHeight(center.x, center.z);
            z.Center = center;
            _placed = true; // stop the auto placement from moving it on its own
            ClearVisuals(); Version++;
            ZoneObjectives.ResetZone(z.Id); // a new place, a fresh hold
            SendZones(0);
            return z;
        }
        // undo moves: the radii go back and the placement runs again
        public static void Replace()
        {
            // Radii are written back into the definitions found by PvpData.Zone; ids unknown there
            // are skipped.
            foreach (var o in OriginalRadius) { ZoneDef d = PvpData.Zone(o.Key); if (d != null) d.radius = o.Value; }
            OriginalRadius.Clear();
            _placed = false;
            // With _nextPlace at 0 the next ServerTick places again, and PlaceAll's SendZones
            // tells clients; Replace sends nothing itself.
            _nextPlace = 0;
            // Holds are reset on the zones about to be replaced.
            foreach (Zone z in All) ZoneObjectives.ResetZone(z.Id);
        }

        // ---- shared place (server) ----

        // zone id -> the radius a resize may restore from
        static readonly Dictionary<string, float> OriginalRadius = new Dictionary<string, float>();

        // recent enter and leave events, at most 50
        public static readonly List<string> Transitions = new List<string>();

        /// <summary>
        /// Peer 0 broadcasts, otherwise one peer is sent to. The field order here must match
        /// ReadZones exactly: count, then per zone id, name, centre, radius, heart radius, min and
        /// max level, heart name.
        /// </summary>
        public static void SendZones(long peer)
        {
            Action<ZPackage> build = p =>
            {
                p.Write(All.Count);
                foreach (Zone z in All)
                {
                    p.Write(z.Id); p.Write(z.Name ?? z.Id);
                    p.Write(z.Center); p.Write(z.Radius);
                    p.Write(z.Def.objective.radius);
                    p.Write(z.Def.minLevel); p.Write(z.Def.maxLevel);
                    p.Write(z.Def.objective.name ?? "");
                }
            };
            if (peer == 0) PvpServer.Broadcast("zones", build); else PvpServer.Send(peer, "zones", build);
        }
        /// <summary>
        /// Reads the whole package before the server check so it is consumed either way. A known
        /// definition is overwritten in place with the server's values; an unknown id gets a new
        /// definition.
        /// </summary>
        internal static void ReadZones(ZPackage pkg)
        {
            int n = pkg.ReadInt();
            List<Zone> list = new List<Zone>();
            for (int i = 0; i < n; i++)
            {
                string id = pkg.ReadString(); string name = pkg.ReadString();
                Vector3 c = pkg.ReadVector3(); float r = pkg.ReadSingle(); float orad = pkg.ReadSingle();
                int min = pkg.ReadInt(); int max = pkg.ReadInt(); string oname = pkg.ReadString();
                ZoneDef d = PvpData.Zone(id) ?? new ZoneDef { id = id }; // clients carry the same defs
                d.name = name; d.radius = r; d.minLevel = min; d.maxLevel = max;
                // A definition without objective data gets an empty one, so the heart fields below
                // have somewhere to go.
                if (d.objective == null) d.objective = new ObjectiveDef();
                d.objective.radius = orad; d.objective.name = oname;
                list.Add(new Zone { Def = d, Center = c });
            }
            if (PvpServer.IsServer) return; // our own placement, certainly the same
            // Replaces the whole list and drops visuals, so pins and props rebuild for the new
            // layout.
            All.Clear(); All.AddRange(list); ClearVisuals(); Version++;
        }

        // ---- arrivals and the map pins (every client) ----

        public static Zone Current { get { return _current; } }

        /// <summary>
        /// Zone checks run 4 times a second, pins and props once a second, and the HUD every call.
        /// </summary>
        public static void ClientTick(Player me)
        {
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 0.25f;
                Zone now = At(me.transform.position);
                // Leave runs before Enter, so stepping straight from one zone into another shows
                // both messages in order.
                if (now != _current)
                {
                    if (_current != null) Leave(me, _current);
                    if (now != null) Enter(me, now);
                    _current = now;
                }
                // Presence is sent only while standing at the heart, alive and not a spirit, at
                // most every 1.5 s.
                if (now != null && now.InObjective(me.transform.position) && !me.IsDead() && !DeathSystem.IsSpirit(me)
                    && Time.time >= _nextPresence) { _nextPresence = Time.time + 1.5f; PvpClient.Request("presence", p => p.Write(now.Id)); }
            }
            if (Time.time >= _nextVisuals)
            {
                _nextVisuals = Time.time + 1f;
                MapPins();
                Border(me);
            }
            ZoneHud(me);
        }
        // presence at the heart is reported to the server at most this often
        static float _nextPresence;
        static float _nextVisuals;
        static Minimap _pinsOn;
        static int _pinsVersion = -1;
        static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
        /// <summary>
        /// The level band is shown only when minLevel is above 0; Transitions drops its oldest
        /// entry past 50.
        /// </summary>
        static void Enter(Player me, Zone z)
        {
            Transitions.Add("enter:" + z.Id); if (Transitions.Count > 50) Transitions.RemoveAt(0);
            string band = z.Def.minLevel > 0 ? string.Format(" (levels {0}-{1})", z.Def.minLevel, z.Def.maxLevel) : "";
            me.Message(MessageHud.MessageType.Center, "<color=#e06c5a>You enter " + z.Name + ": PvP is always on here</color>");
            PvpClient.Show("You enter " + z.Name + band + ": PvP is always on here, for everyone outside your party. Hold "
                + z.Def.objective.name + " at its heart for honor.");
        }
        static void Leave(Player me, Zone z)
        {
            Transitions.Add("leave:" + z.Id); if (Transitions.Count > 50) Transitions.RemoveAt(0);
            me.Message(MessageHud.MessageType.Center, "You leave " + z.Name + ": PvP follows your own setting again");
            PvpClient.Show("You leave " + z.Name + ": PvP follows your own setting again.");
        }
        /// <summary>
        /// Rebuilds when the minimap instance or Version changes. Old pins are removed only from
        /// the same minimap, since a new instance never had them. Each zone gets an area circle, 2
        /// × radius wide, and a labelled icon.
        /// </summary>
        static void MapPins()
        {
            // Without a minimap the tracked pins are forgotten, so a later minimap gets a full
            // build.
            if (Minimap.instance == null) { _pinsOn = null; Pins.Clear(); return; }
            if (_pinsOn == Minimap.instance && _pinsVersion == Version) return;
            if (_pinsOn == Minimap.instance) foreach (var p in Pins) Minimap.instance.RemovePin(p); // a changed list: the old pins go
            Pins.Clear(); _pinsOn = Minimap.instance; _pinsVersion = Version;
            foreach (Zone z in All)
            {
                Minimap.PinData area = Minimap.instance.AddPin(z.Center, Minimap.PinType.EventArea, "", false, false);
                area.m_worldSize = z.Radius * 2f;
                Pins.Add(MapFilter.Tag(area, MapCat.Pvp));
                Minimap.PinData pin = MapFilter.Tag(Minimap.instance.AddPin(z.Center, Minimap.PinType.Icon3,
                    string.Format("{0} (PvP {1}-{2}): {3}", z.Name, z.Def.minLevel, z.Def.maxLevel, z.Def.objective.name), false, false), MapCat.Pvp);
                Sprite icon = MapIcons.PvpIcon();
                // Without the custom sprite the stock icon stays.
                if (icon != null) pin.m_icon = icon;
                Pins.Add(pin);
            }
        }
        // Props mark the border and the heart for players near a zone: they are spawned once and
        // slid down onto the ground when their area loads. Lights only burn near the camera.
        static readonly Dictionary<string, List<Prop>> Props = new Dictionary<string, List<Prop>>();
        static readonly List<Light> Lights = new List<Light>();
        /// <summary>
        /// Grounded is set once the real ground height is known; Sink is how far below the ground
        /// the prop sits.
        /// </summary>
        class Prop { public GameObject Go; public bool Grounded; public float Sink; }
        /// <summary>
        /// _pinsVersion -1 can never equal Version, so the next MapPins always redraws.
        /// </summary>
        static void ClearVisuals()
        {
            foreach (List<Prop> ps in Props.Values) foreach (Prop p in ps) if (p.Go != null) GameObject.Destroy(p.Go);
            Props.Clear(); Lights.Clear(); _pinsVersion = -1;
        }
        /// <summary>
        /// Props spawn within radius + 200 and are destroyed only beyond radius + 320; for radius
        /// 300 that is under 500 and past 620, so walking in the band between neither spawns nor
        /// destroys. Leaving upward stops new spawns but keeps existing props.
        /// </summary>
        static void Border(Player me)
        {
            if (ZNetScene.instance == null || WorldGenerator.instance == null) return;
            foreach (Zone z in All)
            {
                float d = Utils.DistanceXZ(me.transform.position, z.Center);
                bool want = d < z.Radius + 200f && me.transform.position.y < InteriorHeight;
                List<Prop> props; bool have = Props.TryGetValue(z.Id, out props);
                if (want && !have) Props[z.Id] = props = Spawn(z);
                else if (!want && have && d > z.Radius + 320f)
                {
                    foreach (Prop p in props) if (p.Go != null) GameObject.Destroy(p.Go);
                    Props.Remove(z.Id);
                    continue;
                }
                if (props == null) continue;
                foreach (Prop p in props)
                {
                    if (p.Grounded || p.Go == null) continue;
                    Vector3 at = p.Go.transform.position;
                    float g;
                    // Props wait until their area is loaded; until then they sit at the world
                    // generator's height.
                    if (ZoneSystem.instance.IsZoneLoaded(at) && ZoneSystem.instance.GetGroundHeight(at, out g))
                    {
                        p.Go.transform.position = new Vector3(at.x, g - p.Sink, at.z);
                        p.Grounded = true;
                    }
                }
            }
            Camera cam = Utils.GetMainCamera(); if (cam == null) return;
            Lights.RemoveAll(l => l == null);
            // Lights farther than 45 units from the camera are switched off; destroyed ones are
            // pruned first.
            foreach (Light l in Lights) l.enabled = Vector3.Distance(l.transform.position, cam.transform.position) < 45f;
        }
        /// <summary>
        /// Builds either marker blocks or a plain border chain, then either a heart site or a ring
        /// with a centre piece. All randomness is seeded from the zone id, so every client builds
        /// the same layout.
        /// </summary>
        static List<Prop> Spawn(Zone z)
        {
            var list = new List<Prop>();
            ZoneDef d = z.Def;
            int seed = Hash(d.id);
            if (d.markers != null && d.markers.Count > 0)
            {
                // marker blocks along the perimeter, each picked and turned from the zone's seed
                float every = Mathf.Max(12f, d.markerSpacing);
                // E.g. radius 300 with spacing 20 gives 2π·300/20 ≈ 94 blocks, at least 6.
                int n = Mathf.Max(6, Mathf.RoundToInt(2f * Mathf.PI * z.Radius / every));
                for (int i = 0; i < n; i++)
                {
                    // Angle jittered by up to a quarter step either way, radius by up to 4 units.
                    float a = (i + (Rand(seed, i, 1) - 0.5f) * 0.5f) * 2f * Mathf.PI / n;
                    float r = z.Radius + (Rand(seed, i, 2) - 0.5f) * 8f;
                    Vector3 spot = new Vector3(z.Center.x + Mathf.Cos(a) * r, 0f, z.Center.z + Mathf.Sin(a) * r);
                    if (!Placeable(spot)) continue;
                    // The modulo keeps the index in range.
                    List<SitePart> block = d.markers[Mathf.FloorToInt(Rand(seed, i, 3) * d.markers.Count) % d.markers.Count];
                    // Turned from the ring angle with up to 20° jitter; each block gets its own
                    // seed.
                    Place(list, block, spot, -a * Mathf.Rad2Deg + 90f + (Rand(seed, i, 4) - 0.5f) * 40f, seed + i * 31);
                }
            }
            else
            {
                // Degrees between stakes, kept between 3 and 45; 10 gives 36 stakes.
                float every = Mathf.Clamp(d.borderEvery, 3f, 45f);
                for (float deg = 0f; deg < 359.99f; deg += every)
                {
                    float a = deg * Mathf.Deg2Rad;
                    Vector3 spot = new Vector3(z.Center.x + Mathf.Cos(a) * z.Radius, 0f, z.Center.z + Mathf.Sin(a) * z.Radius);
                    spot.y = WorldGenerator.instance.GetHeight(spot.x, spot.z);
                    if (spot.y < ZoneSystem.instance.m_waterLevel - 0.3f) continue; // partly under water: no floating stakes
                    Add(list, d.border, spot, Quaternion.Euler(0f, -deg, 0f), 1f);
                }
            }
            ObjectiveDef o = d.objective;
            Vector3 ot = z.Center;
            // A heart site gets a random turn from salt 9; otherwise a ring of up to 24 pieces
            // half a unit outside the heart radius, plus a centre piece.
            if (o.site != null && o.site.Count > 0) Place(list, o.site, ot, Rand(seed, 0, 9) * 360f, seed);
            else
            {
                int rn = Mathf.Clamp(o.ringCount, 0, 24);
                for (int i = 0; i < rn; i++)
                {
                    float a = i * 2f * Mathf.PI / rn;
                    Vector3 spot = new Vector3(z.Center.x + Mathf.Cos(a) * (o.radius + 0.5f), 0f, z.Center.z + Mathf.Sin(a) * (o.radius + 0.5f));
                    spot.y = WorldGenerator.instance.GetHeight(spot.x, spot.z);
                    Add(list, o.ring, spot, Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f), 1f);
                }
                ot.y = WorldGenerator.instance.GetHeight(ot.x, ot.z);
                Add(list, o.center, ot, Quaternion.identity, 1f);
            }
            Plugin.Log.LogInfo(string.Format("PvP: {0} border and objective props around {1}", list.Count, z.Name));
            return list;
        }
        /// <summary>
        /// Ground must be 0.3 above water, and the slope from central differences over 4 units
        /// under 0.75: dx 2 and dz 1.5 give 2.5/4 = 0.625, which passes.
        /// </summary>
        static bool Placeable(Vector3 at)
        {
            WorldGenerator g = WorldGenerator.instance;
            if (g.GetHeight(at.x, at.z) < ZoneSystem.instance.m_waterLevel + 0.3f) return false;
            float dx = g.GetHeight(at.x + 2f, at.z) - g.GetHeight(at.x - 2f, at.z);
            float dz = g.GetHeight(at.x, at.z + 2f) - g.GetHeight(at.x, at.z - 2f);
            return Mathf.Sqrt(dx * dx + dz * dz) / 4f < 0.75f; // not on a cliff face
        }
        /// <summary>
        /// Part offsets are turned by yaw around the spot. Parts near water are skipped, the rest
        /// set at ground minus sink with a random spin of up to half the part's spin either way.
        /// </summary>
        static void Place(List<Prop> list, List<SitePart> parts, Vector3 at, float yaw, int seed)
        {
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            for (int i = 0; i < parts.Count; i++)
            {
                SitePart p = parts[i];
                Vector3 spot = at + rot * new Vector3(p.x, 0f, p.z);
                float g = WorldGenerator.instance.GetHeight(spot.x, spot.z);
                if (g < ZoneSystem.instance.m_waterLevel + 0.2f) continue;
                spot.y = g - p.sink;
                float spin = p.spin > 0f ? (Rand(seed, i, 5) - 0.5f) * p.spin : 0f;
                Add(list, p.p, spot, Quaternion.Euler(0f, yaw + p.yaw + spin, 0f), p.scale, p.size, p.sink);
            }
        }
        /// <summary>
        /// The chain is a '|'-separated list of prefab names; the first that exists and spawns is
        /// used, then the method returns, so nothing is added if none works. A size above 0
        /// replaces scale: a longest edge of 2 with size 4 scales by 2.
        /// </summary>
        static void Add(List<Prop> list, string chain, Vector3 pos, Quaternion rot, float scale, float size = 0f, float sink = 0f)
        {
            string[] names = (chain ?? "").Split('|');
            foreach (string name in names)
            {
                if (string.IsNullOrEmpty(name) || ZNetScene.instance.GetPrefab(name) == null) continue;
                GameObject go = LocalPrefab.Spawn(name, pos, rot, CampBuilder.PrepareVisuals);
                if (go == null) continue;
                go.name = "ValheimMMO_PvpBorder_" + name;
                float f = Mathf.Max(0.05f, scale);
                if (size > 0f)
                {
                    PieceShape sh = PieceShape.Of(name);
                    Vector3 ext = sh.MeshMax - sh.MeshMin;
                    float longest = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z));
                    if (longest > 0.1f) f = size / longest; // the part's own longest edge becomes this many units
                }
                if (Mathf.Abs(f - 1f) > 0.001f) go.transform.localScale = go.transform.localScale * f;
                Lights.AddRange(go.GetComponentsInChildren<Light>(true));
                list.Add(new Prop { Go = go, Sink = sink });
                return;
            }
        }
        /// <summary>
        /// Multiply-by-31 string hash, wrapping on overflow; a null string hashes like an empty
        /// one.
        /// </summary>
        static int Hash(string s) { unchecked { int h = 17; string v = s ?? ""; for (int i = 0; i < v.Length; i++) h = h * 31 + v[i]; return h; } }
        /// <summary>
        /// Mixes seed, index and salt into one integer and keeps its low 24 bits over 2^24, giving
        /// a value in [0, 1); the same inputs always give the same value.
        /// </summary>
        static float Rand(int seed, int i, int salt) { unchecked { int h = (seed * 73856093) ^ (i * 19349663) ^ (salt * 83492791); h = (h ^ (int)((uint)h >> 13)) * 1274126177; return (float)((uint)((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777216f); } }
        // diagnostics: live props for one zone
        public static int PropCount(string id) { List<Prop> props; return Props.TryGetValue(id, out props) ? props.Count(p => p.Go != null) : 0; }

        // ---- our place on screen (every client) ----

        static Text _hud;
        /// <summary>
        /// The label is made the first time it has something to show; it is hidden outside zones,
        /// when the HUD is hidden or while the map is open, and its text is set only when it
        /// changes.
        /// </summary>
        static void ZoneHud(Player me)
        {
            Zone z = _current;
            bool show = z != null && HudVisible();
            if (_hud == null)
            {
                // Nothing to show yet, or no canvas to build on, so creation waits for a later
                // call.
                if (!show || UiKit.Canvas == null) return;
                _hud = UiKit.Label(UiKit.Canvas, "", TextStyle.Hud, Color.white, TextAnchor.UpperCenter, new Vector2(0.5f, 1f), new Vector2(0f, -96f), new Vector2(720, 70));
                ((RectTransform)_hud.transform).pivot = new Vector2(0.5f, 1f);
                _hud.fontSize = 16;
                _hud.name = "ValheimMMO_PvpZoneHud";
            }
            if (_hud.gameObject.activeSelf != show) _hud.gameObject.SetActive(show);
            if (!show) return;
            // the zone's name comes from its data, so a relabel needs no code change
            string text = "<color=#e06c5a><b>" + z.Name + "</b>  PvP is on</color>\n" + ZoneObjectives.Describe(z, me);
            if (_hud.text != text) _hud.text = text;
        }
        /// <summary>
        /// The zone line appears only while the game HUD is up and the large map is closed.
        /// </summary>
        static bool HudVisible()
        {
            return Hud.instance != null && !Hud.IsUserHidden() && !Minimap.IsOpen();
        }
    }
}
