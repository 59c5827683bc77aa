using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Dungeons
{
    /// <summary>Dungeon entrances get dressed with vanilla pieces around their doors: a column on
    /// each side with a brazier on top, a pair of torches where the plan asks for them, and a stele
    /// that names the dungeon. The server sends its hosted entrances to the clients on request;
    /// already built dungeons are dressed as well. A player who walks near an entrance finds it,
    /// and found entrances are pinned on the map.</summary>
    public static class DungeonEntrances
    {
        public const string AskRpc = "ValheimMMO_D5EntrancesAsk";
        public const string ListRpc = "ValheimMMO_D5Entrances";

        /// <summary>Player.m_customData key: the entrance keys this player has found.</summary>
        public const string KeyFound = "ValheimMMO.DungeonEntrances";

        /// <summary>Dressing is built inside SpawnRange and removed beyond DropRange.</summary>
        public const float SpawnRange = 160f;
        public const float DropRange = 450f;      // hysteresis: never unbuild and rebuild at the same edge
        /// <summary>Walking this close to an entrance discovers it.</summary>
        public const float DiscoverRange = 60f;
        public const float LabelRange = 16f;      // the stele's name tag shows inside this
        public const float LightRange = 140f;     // ...and a dungeon's light with it, measured from the camera
        /// <summary>The dungeon colour, used for the lights, particles, hover text and map icon.</summary>
        public const string VioletHex = "#c8a0ff";
        public static readonly Color Violet = new Color(0.66f, 0.36f, 1f);

        public const string ColumnChain = "stone_pillar|stone_wall_1x1|Piece_grausten_pillar_4m|blackmarble_column_2";
        public const string BrazierChain = "piece_brazierfloor01|piece_groundtorch|piece_groundtorch_wood";
        public const string TorchChain = "piece_groundtorch|piece_groundtorch_wood";
        public const string SteleChain = "stone_wall_2x1|stone_wall_1x1|stone_wall_4x2";

        private const float PathHalfWidth = 2.2f;

        /// <summary>Per-entrance dressing plan.</summary>
        private class Plan
        {
            /// <summary>
            /// Out is metres forward of the door along Forward; Side is metres to either side. Spot
            /// may push both further out when the exact spot is unusable.
            /// </summary>
            public float ColumnOut;
            public float ColumnSide;
            public float TorchOut;
            public float TorchSide;
            public float SteleOut;
            public float SteleSide;
            public bool Torches;
        }

        // Standing clear of the doorway, forward of its own threshold and a little to each side.
        private static readonly Plan VanillaPlan = new Plan
        {
            ColumnOut = 4.5f, ColumnSide = 3.6f,
            TorchOut = 2f, TorchSide = 2.3f,
            SteleOut = 7f, SteleSide = 5.2f, Torches = true
        };

        // Built dungeons: the pieces stand further out and there are no torches.
        private static readonly Plan BuiltPlan = new Plan
        {
            ColumnOut = 6.5f, ColumnSide = 4.4f,
            SteleOut = 9f, SteleSide = 6f, Torches = false
        };

        /// <summary>One entrance: the door, where it leads, and the dressing once it is near.</summary>
        public class Entrance
        {
            public DungeonDef Def;
            public string Key;
            public int Index;
            public int Copies;
            public Vector3 Position;          // the entrance site, as the server reported it
            public bool Built;
            public Teleport Door;
            public bool DoorFound;
            public Vector3 DoorPos;
            public Vector3 Forward;           // unit vector out through the doorway
            public float DoorSeenAt;          // Time: when DoorFound last turned true
            public GameObject Root;
            public GameObject Stele;
            public float SteleHeight;         // ground -> top of the stele mesh, for the name tag
            public int Pieces, Missing;
            public bool Placed, LabelShown;
            public Minimap.PinData Pin;
            public readonly List<Light> Lights = new List<Light>();

            public string Status = "far";

            public string PinName
            {
                // "Name (X-Y, N players)", so the map tells you what is in the hole.
                get { return $"{Def.name} ({Def.minLevel}-{Def.maxLevel}, {Def.maxPlayers} players)"; }
            }
        }

        /// <summary>Every known entrance, keyed by its instance key.</summary>
        public static readonly Dictionary<string, Entrance> All = new Dictionary<string, Entrance>();

        /// <summary>Entrances the server has sent (id, instance key, run index, copies, position).</summary>
        private class Remote
        {
            public string Id;
            public string Key;
            public int Index;
            public int Copies;
            public Vector3 Pos;
        }

        private static readonly List<Remote> RemoteList = new List<Remote>();
        private static bool _gotList;
        private static float _nextAsk;

        private static float _next;       // next placement/labelling/discovery pass
        private static float _nextDoorScan;
        private static float _nextLights;
        private static ZRoutedRpc _registeredOn;
        private static Minimap _pinsOn;
        private static int _groundMask = -1, _solidMask = -1;

        public static void Tick()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                // Everything is cleared only on leaving the world; a missing RPC instance alone
                // just waits.
                if (ZNet.instance == null) Clear();
                return;
            }

            // A new RPC instance means a new session. Handlers are registered on it once, and the
            // old list is discarded so the client asks again.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _gotList = false;
                RemoteList.Clear();
                _registeredOn.Register<ZPackage>(ListRpc, RPC_List);
                // Only the server answers asks; a dedicated server still registers here before the
                // return below.
                if (ZNet.instance.IsServer()) _registeredOn.Register(AskRpc, RPC_Ask); // dedicated included
            }

            // A dedicated server has no local player to dress, pin or discover for.
            if (ZNet.instance.IsDedicated()) return;
            Player me = Player.m_localPlayer;
            if (me == null || ZoneSystem.instance == null || ZNetScene.instance == null) return;

            // ask the server for this world's entrances until it answers
            if (!ZNet.instance.IsServer() && !_gotList && Time.time >= _nextAsk)
            {
                _nextAsk = Time.time + 15f; // re-ask every 15 s until answered
                Asked++;
                ZRoutedRpc.instance.InvokeRoutedRPC(AskRpc);
            }

            // lights are switched by camera distance twice a second
            if (Time.time >= _nextLights) { _nextLights = Time.time + 0.5f; LightLod(); }

            if (Time.time < _next) return;
            _next = Time.time + 0.5f;

            Refresh();
            Pins(me);

            Vector3 mePos = me.transform.position;
            // Dungeon interiors lie above 1000 m, so discovery and dressing happen only on the
            // surface. Dropping still works from anywhere.
            bool surface = mePos.y < 1000f;
            List<Teleport> doors = null;
            foreach (Entrance e in All.Values)
            {
                float dist = Utils.DistanceXZ(mePos, e.Position);
                if (surface && dist < DiscoverRange) Discover(me, e);

                if (e.Root != null && dist > DropRange) { Drop(e); continue; }

                if (e.Root == null && surface && dist < SpawnRange)
                {
                    if (!e.DoorFound)
                    {
                        if (e.Built)
                        {
                            FindBuiltDoor(e);
                        }
                        else if (Time.time >= _nextDoorScan || doors != null)
                        {
                            if (doors == null)
                            {
                                doors = UnityEngine.Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None).ToList();
                                _nextDoorScan = Time.time + 2f;
                            }

                            FindDoor(e, doors);
                        }
                    }

                    // dress once the door has stood for a moment and its zone has finished loading
                    if (e.DoorFound && Time.time - e.DoorSeenAt > 2.5f && ZoneSystem.instance.IsZoneLoaded(e.DoorPos))
                        Place(e);
                }

                Label(e);
            }
        }

        private static void Refresh()
        {
            // The server lists its own hosted dungeons; a client gets what the server told it.
            Dictionary<string, Entrance> want = new Dictionary<string, Entrance>();

            if (ZNet.instance.IsServer())
            {
                // Built hosts are skipped here; they come in below under their "built:" key.
                foreach (DungeonServer.Host h in DungeonServer.Hosts.Where(h => h.Built == null))
                    want[h.Key] = new Entrance
                    {
                        Def = h.Def, Key = h.Key, Index = h.Index,
                        Copies = DungeonServer.HostsOf(h.Def).Count(), Position = h.Position
                    };
            }
            else
            {
                foreach (Remote x in RemoteList)
                {
                    DungeonDef def = DungeonData.Get(x.Id);
                    // Ids this client has no definition for are skipped.
                    if (def != null) want[x.Key] = new Entrance
                    {
                        Def = def, Key = x.Key, Index = x.Index,
                        Copies = x.Copies, Position = x.Pos
                    };
                }
            }

            // Built dungeons are dressed the same way.
            if (DungeonServer.Enabled)
                foreach (DungeonDef b in DungeonBuilt.All)
                    want["built:" + b.id] = new Entrance
                    {
                        Def = b, Key = "built:" + b.id, Copies = b.layout.copies,
                        Position = DungeonBuilt.EntranceOf(b), Built = true
                    };

            // ToList copies the keys first, since removing from All while enumerating it would
            // throw.
            foreach (string key in All.Keys.Where(k => !want.ContainsKey(k)).ToList())
            {
                Drop(All[key]);
                Unpin(All[key]);
                All.Remove(key);
            }
            foreach (KeyValuePair<string, Entrance> kv in want)
            {
                // A same-key entrance with the same Def keeps its dressing and pin; only a built
                // one takes the latest position.
                if (All.TryGetValue(kv.Key, out Entrance have) && have.Def == kv.Value.Def)
                {
                    if (have.Built) have.Position = kv.Value.Position;
                    continue;
                }

                // A key whose dungeon changed loses its old dressing and pin before being
                // replaced.
                if (have != null) { Drop(have); Unpin(have); }
                All[kv.Key] = kv.Value;
            }
        }

        /// <summary>Server side: answers with the entrances of every hosted dungeon.</summary>
        private static void RPC_Ask(long sender)
        {
            ZPackage pkg = new ZPackage();
            List<DungeonServer.Host> hosts = DungeonServer.Hosts.Where(h => h.Built == null).ToList();
            // Field order must match the reads in RPC_List.
            pkg.Write(hosts.Count);
            foreach (DungeonServer.Host h in hosts)
            {
                pkg.Write(h.Def.id);
                pkg.Write(h.Key);
                pkg.Write(h.Index);
                pkg.Write(DungeonServer.HostsOf(h.Def).Count());
                pkg.Write(h.Position);
            }

            // The list goes back only to the client that asked.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ListRpc, pkg);
        }

        private static void RPC_List(long sender, ZPackage pkg)
        {
            RemoteList.Clear();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
                RemoteList.Add(new Remote
                {
                    Id = pkg.ReadString(),
                    Key = pkg.ReadString(),
                    Index = pkg.ReadInt(),
                    Copies = pkg.ReadInt(),
                    Pos = pkg.ReadVector3()
                });
            ListsReceived++;
            // An empty reply counts as answered only when every enabled dungeon is already built,
            // so nothing could be hosted. Otherwise the server's hosts may not exist yet, and Tick
            // keeps re-asking every 15 s.
            _gotList = n > 0 || !DungeonData.Enabled.Any(d => !DungeonBuilt.IsBuilt(d));
        }

        /// <summary>How many times this client asked for the list and how many lists it received.</summary>
        public static int Asked, ListsReceived;

        /// <summary>Nearest surface portal within DiscoverRange of the entrance whose target lies in
        /// the dungeon level above 1000 m.</summary>
        private static void FindDoor(Entrance e, List<Teleport> doors)
        {
            Teleport best = null;
            // Starting at DiscoverRange means a portal farther than 60 m from the site is never
            // taken.
            float bestDist = DiscoverRange;
            foreach (Teleport t in doors)
            {
                if (t == null || t.m_targetPoint == null) continue;
                Vector3 pos = t.transform.position;
                // Only surface portals whose target lies above 1000 m count as dungeon doors.
                if (pos.y > 1000f || t.m_targetPoint.transform.position.y < 1000f) continue;

                float d = Utils.DistanceXZ(pos, e.Position);
                if (d < bestDist) { bestDist = d; best = t; }
            }

            // the door may not have loaded yet: try again on a later scan
            if (best == null) { e.Status = "waiting for the door to load"; return; }

            // The door's facing is flattened. If it points straight up or down, the direction from
            // site to door is used, and world forward is the last resort.
            Vector3 fwd = best.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) { fwd = best.transform.position - e.Position; fwd.y = 0f; }
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;

            e.Door = best;
            e.DoorPos = best.transform.position;
            e.Forward = fwd.normalized;
            e.DoorFound = true;
            e.DoorSeenAt = Time.time;
            e.Status = "door found";
        }

        /// <summary>Built dungeon: the door is the layout's own entrance, present only once that
        /// entrance has been built.</summary>
        private static void FindBuiltDoor(Entrance e)
        {
            ValheimMMO.Raids.VaultLayout l = e.Def.layout;
            if (!ValheimMMO.Raids.RaidGeometry.EntranceBuilt(l.id))
            {
                e.Status = "waiting for the entrance to be built";
                return;
            }

            e.DoorPos = ValheimMMO.Raids.RaidDefs.Entrance(l);
            // Built entrances face out along the layout yaw's -Z.
            e.Forward = Quaternion.Euler(0f, ValheimMMO.Raids.RaidDefs.Yaw(l), 0f) * Vector3.back; // door's -Z out
            e.DoorFound = true;
            e.DoorSeenAt = Time.time;
            e.Status = "entrance found";
        }

        /// <summary>Builds the dressing around a found door: a column with a brazier on each side,
        /// torches where the plan asks for them, then the stele on the first side with room.</summary>
        private static void Place(Entrance e)
        {
            Masks();
            Plan plan = e.Built ? BuiltPlan : VanillaPlan;
            e.Root = new GameObject("ValheimMMO_DungeonEntrance_" + e.Key);
            e.Root.transform.position = e.DoorPos;
            e.Lights.Clear();
            e.Pieces = e.Missing = 0;
            Vector3 fwd = e.Forward;
            // Cross(up, fwd) points to the right of the outward direction; s = -1 mirrors it to
            // the left.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);

            foreach (float s in new[] { -1f, 1f })
            {
                if (Spot(e.DoorPos, fwd, side * s, plan.ColumnOut, plan.ColumnSide, 1.55f, 4.5f, out Vector3 column)
                    && Fit(e, ColumnChain, column, Quaternion.LookRotation(fwd), new Vector3(0.9f, 3f, 0.9f), true, out float columnTop) != null)
                    Fit(e, BrazierChain, new Vector3(column.x, columnTop, column.z), Quaternion.LookRotation(fwd),
                        Vector3.zero, false, out _, 1.3f);

                if (plan.Torches && Spot(e.DoorPos, fwd, side * s, plan.TorchOut, plan.TorchSide, 0.35f, 2.5f, out Vector3 torchAt))
                {
                    GameObject torch = Fit(e, TorchChain, torchAt, Quaternion.LookRotation(fwd), Vector3.zero, false, out _, 1.25f);
                    if (torch != null)
                        foreach (Light l in torch.GetComponentsInChildren<Light>(true))
                        {
                            l.enabled = false;
                            e.Lights.Remove(l);
                        }
                }
            }

            // Pushes the freshly spawned columns' transforms into physics so the stele's
            // CheckCapsule in Spot sees them. Without it the stele could be placed inside a
            // column.
            Physics.SyncTransforms();

            // The stele tries the right side first and stands on only one side.
            foreach (float s in new[] { 1f, -1f })
            {
                if (!Spot(e.DoorPos, fwd, side * s, plan.SteleOut, plan.SteleSide, 1.9000001f, 3f, out Vector3 at)) continue;

                // the stele faces a point on the approach in front of the door
                Vector3 face = e.DoorPos + fwd * (plan.SteleOut + 6f) - at;
                face.y = 0f;
                GameObject stele = Fit(e, SteleChain, at, Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? face.normalized : fwd),
                    new Vector3(1.4f, PathHalfWidth, 0.35f), true, out float top);
                // Not trying the other side: the same chain would be missing there too.
                if (stele == null) break;

                e.Stele = stele;
                e.SteleHeight = top - at.y;
                stele.AddComponent<EntranceStone>().Entrance = e;
                PointLight(e, at + face.normalized * 1.2f + Vector3.up * 0.6f, 5f, 1.4f);
                break;
            }

            PointLight(e, e.DoorPos + fwd * (plan.ColumnOut + 1f) + Vector3.up * 7f, 22f, 1.8f);
            e.Placed = true;
            e.Status = $"placed: {e.Pieces} pieces"
                       + (e.Missing > 0 ? $", {e.Missing} missing" : "")
                       + (e.Stele == null ? ", no room for the stele" : "");
            Plugin.Log.LogInfo($"Dungeons: entrance of {e.Def.name} ({e.Key}) dressed at {e.DoorPos.x:0}, {e.DoorPos.z:0}: {e.Status}");
        }

        private static void Masks()
        {
            // -1 marks "not yet looked up"; the layer masks are read once.
            if (_groundMask != -1) return;
            _groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
            // No terrain here, so the capsule tests hit only objects standing in the way, not the
            // ground.
            _solidMask = LayerMask.GetMask("Default", "static_solid", "piece", "Default_small");
        }

        /// <summary>Finds a footing near the wanted offset from the door: level ground not far
        /// above or below the door, with a clear capsule of the given radius and height above it.
        /// Tries a few offsets further out and to the side before giving up.</summary>
        private static bool Spot(Vector3 door, Vector3 fwd, Vector3 side, float outward, float lateral,
            float radius, float height, out Vector3 spot)
        {
            spot = Vector3.zero;
            // 5 × 3 = 15 candidates. The wanted spot comes first, then up to 4.5 m further out and
            // 2 m wider; 1 m nearer is tried last.
            foreach (float dout in new[] { outward, outward + 1.5f, outward + 3f, outward + 4.5f, outward - 1f })
            foreach (float dside in new[] { lateral, lateral + 1f, lateral + 2f })
            {
                // nothing on the path's centreline, or behind the threshold
                if (dside < 2.3f || dout < 1f) continue;

                Vector3 p = door + fwd * dout + side * dside;
                // Casting from 14 m above the door over 30 m finds ground down to 16 m below the
                // door. The checks below then keep only 3 m below to 5 m above.
                if (!Physics.Raycast(new Vector3(p.x, door.y + 14f, p.z), Vector3.down,
                    out RaycastHit hit, 30f, _groundMask, QueryTriggerInteraction.Ignore)) continue;
                // A normal.y of 0.75 is roughly a 41° slope.
                if (hit.normal.y < 0.75f)                continue; // slope
                if (hit.point.y < door.y - 3f)           continue; // hollow below the door
                if (hit.point.y > door.y + 5f)           continue; // ledge above the door
                // The lower sphere starts 0.25 m above the hit, so the ground itself is not
                // counted. The upper centre is kept at least radius + 0.3 so the capsule never
                // inverts. Column example: radius 1.55 and height 4.5 give centres at 1.8 and
                // 2.95, clearing 0.25 to 4.5 m.
                Vector3 lower = hit.point + Vector3.up * (radius + 0.25f);
                Vector3 upper = hit.point + Vector3.up * Mathf.Max(height - radius, radius + 0.3f);
                if (Physics.CheckCapsule(lower, upper, radius, _solidMask, QueryTriggerInteraction.Ignore)) continue;

                spot = hit.point;
                return true;
            }
            return false;
        }

        private static GameObject Fit(Entrance e, string chain, Vector3 ground, Quaternion rot,
            Vector3 size, bool solid, out float top, float uniform = 1f)
        {
            top = ground.y;
            var shape = ValheimMMO.World.Builds.PieceShape.Of(chain);
            if (!shape.Found) { e.Missing++; return null; } // a missing piece is a count, not an error

            // pieces without mesh bounds fall back to their collider bounds
            bool mesh = shape.MeshMax != shape.MeshMin;
            Vector3 rawLo = mesh ? shape.MeshMin : shape.Min, rawHi = mesh ? shape.MeshMax : shape.Max;
            Vector3 raw = rawHi - rawLo;
            // Degenerate bounds fall back to a 1 m cube with its base on the pivot, so the scale
            // division below never divides by near zero.
            if (raw.x < 0.05f || raw.y < 0.05f || raw.z < 0.05f)
            {
                raw = Vector3.one;
                rawLo = new Vector3(-0.5f, 0f, -0.5f);
                rawHi = new Vector3(0.5f, 1f, 0.5f);
            }

            // a piece authored with its long side along +Z is turned 90 degrees before sizing
            Vector3 fitSize = size;
            // Example: raw (0.5, 2, 2) has z > 1.5·x, so the piece is turned and fitted as (z, y,
            // x) of the wanted size. A zero size never turns.
            if (size != Vector3.zero && raw.z > raw.x * 1.5f)
            {
                rot *= Quaternion.Euler(0f, 90f, 0f);
                fitSize = new Vector3(size.z, size.y, size.x);
            }

            // A zero size means "keep proportions, scale by uniform". Example column: raw (1, 4,
            // 1) fitted to (0.9, 3, 0.9) gives scale (0.9, 0.75, 0.9), and top lands 3 m above
            // ground.
            Vector3 scale = size == Vector3.zero
                ? Vector3.one * uniform
                : new Vector3(fitSize.x / raw.x, fitSize.y / raw.y, fitSize.z / raw.z);

            // where the mesh's base-centre is in the placement pose; set the pivot so it stands ON
            // `ground`, not with its pivot there
            Vector3 centre = rot * Vector3.Scale(new Vector3((rawLo.x + rawHi.x) * 0.5f, rawLo.y,
                (rawLo.z + rawHi.z) * 0.5f), scale);

            var go = ValheimMMO.World.LocalPrefab.Spawn(shape.Name, ground - centre, rot, ValheimMMO.World.Builds.CampBuilder.PrepareVisuals);
            if (go == null) { e.Missing++; return null; }

            go.transform.SetParent(e.Root.transform, true);
            go.transform.localScale = Vector3.Scale(go.transform.localScale, scale);
            // Braziers and torches lose their colliders so they never block the path.
            // DestroyImmediate removes them at once, so later capsule checks in this same Place
            // call do not hit them.
            if (!solid)
                foreach (var c in go.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(c);

            Tint(e, go);
            e.Pieces++;
            // `top` is the mesh's real top height in metres
            top = ground.y + raw.y * scale.y;
            return go;
        }

        private static void Tint(Entrance e, GameObject go)
        {
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // the systems ship a gradient far more often than a flat colour: reading
                // startColor.color alone would miss them. Take the middle of whatever it is.
                Color c;
                var mode = main.startColor.mode;
                if (mode == ParticleSystemGradientMode.Color) c = main.startColor.color;
                else if (mode == ParticleSystemGradientMode.TwoColors) c = main.startColor.colorMax;
                else if (mode == ParticleSystemGradientMode.Gradient || mode == ParticleSystemGradientMode.TwoGradients
                         || mode == ParticleSystemGradientMode.RandomColor)
                    c = (main.startColor.gradient ?? main.startColor.gradientMax)?.Evaluate(0.5f) ?? Color.white;
                else c = Color.white;
                // A start colour with red exceeding blue by 0.15 or more (e.g. flame orange (1,
                // 0.5, 0.1)) is left alone.
                if (c.r >= c.b + 0.15f)                          continue; // authored warm brightwork keeps its hue
                // Example: start colour (0.2, 0.4, 0.8) has lum 0.8 and becomes (0.528, 0.288,
                // 0.8) with its alpha kept.
                float lum = Mathf.Max(c.r, Mathf.Max(c.g, c.b)); // keep the intensity, swap the hue
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(Violet.r * lum, Violet.g * lum, Violet.b * lum, c.a));

                // an over-lifetime gradient would override the new hue as the particle ages: keep
                // its alpha profile and repaint it over white, i.e. in the hue above
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                if (col.enabled)
                {
                    Gradient g = col.color.gradient;
                    Gradient brand = new Gradient();
                    // Colour over lifetime multiplies the start colour, so white keys leave the
                    // violet unchanged and only the alpha fades.
                    GradientColorKey[] keys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
                    // Without authored alpha keys, particles fade from opaque to clear over their
                    // life.
                    brand.SetKeys(keys, g != null && g.alphaKeys.Length > 0
                        ? g.alphaKeys
                        : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                    col.color = new ParticleSystem.MinMaxGradient(brand);
                }
            }

            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                l.color = Violet;
                l.shadows = LightShadows.None;
                e.Lights.Add(l);      // so LOD can switch these off by distance
            }
        }

        private static void PointLight(Entrance e, Vector3 at, float range, float intensity)
        {
            var lgo = new GameObject("light");
            lgo.transform.SetParent(e.Root.transform, false);
            lgo.transform.position = at;
            var lt = lgo.AddComponent<Light>();
            lt.type = LightType.Point;
            lt.color = Violet;
            lt.range = range;
            lt.intensity = intensity;
            lt.shadows = LightShadows.None;
            e.Lights.Add(lt);
        }

        /// <summary>Switches every dressing light on inside LightRange of the camera and off beyond it.</summary>
        private static void LightLod()
        {
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;
            Vector3 c = cam.transform.position;
            foreach (Entrance e in All.Values)
                foreach (Light l in e.Lights)
                    if (l != null) l.enabled = Vector3.Distance(l.transform.position, c) < LightRange;
        }

        private static void Drop(Entrance e)
        {
            // Destroy is deferred to the end of the frame; the references are cleared at once so
            // no code touches the dying root.
            if (e.Root != null) UnityEngine.Object.Destroy(e.Root);
            e.Root = e.Stele = null;
            e.Lights.Clear();
            e.Door = null;
            // The door is looked for again on the next approach, since its object may have
            // unloaded meanwhile.
            e.DoorFound = e.Placed = e.LabelShown = false;
            e.Status = "far";
        }

        /// <summary>Removes all dressing and the piece cache so every entrance is dressed anew.
        /// Returns how many entrances were dressed.</summary>
        public static int Rebuild()
        {
            // Counted before Drop clears the roots.
            int n = All.Values.Count(e => e.Root != null);
            foreach (Entrance e in All.Values) Drop(e);
            ValheimMMO.World.Builds.PieceShape.ClearCache();
            // Forces the next Tick to run a full pass instead of waiting up to 0.5 s.
            _next = 0f;
            return n;
        }

        private static void Clear()
        {
            foreach (Entrance e in All.Values) Drop(e);
            All.Clear();
            RemoteList.Clear();
            _gotList = false;
            // With these cleared, the next session re-registers the RPCs and starts a fresh pin
            // set.
            _registeredOn = null;
            _pinsOn = null;
        }

        // ---------------------------------------------------------------- the stele's name tag

        /// <summary>Shows the dungeon's name and level range above the stele once the camera comes
        /// within LabelRange; moving beyond 20 m lets it show again on the next approach.</summary>
        private static void Label(Entrance e)
        {
            if (e.Stele == null || Chat.instance == null) return;

            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;
            float dist = Vector3.Distance(cam.transform.position, e.Stele.transform.position);
            // Leaving 20 m, slightly beyond LabelRange, re-arms the tag. It shows once per
            // approach instead of flickering at the 16 m edge.
            if (dist > 20f) { e.LabelShown = false; return; }
            if (e.LabelShown || dist > LabelRange) return;

            e.LabelShown = true;
            Chat.instance.SetNpcText(e.Stele, Vector3.up * (e.SteleHeight + 0.7f),
                18f, 0f, e.Def.name, $"Levels {e.Def.minLevel}-{e.Def.maxLevel} · {e.Def.maxPlayers} players", true);
        }

        // ----------------------------------------------------------------
        // Discovery: a player who walks close to an entrance learns its location, and from then on
        // it is a map pin for them.
        // ----------------------------------------------------------------

        internal static Sprite Icon() => ValheimMMO.Map.MapIcons.OnDisc("MMO_DungeonEntrance", "CryptKey", PaintedIcon, Violet);

        private static Sprite _icon;

        private static Sprite PaintedIcon()
        {
            // Painted once and reused for the rest of the process.
            if (_icon != null) return _icon;
            var light = new UI.IconPaint.Layer
            {
                Shape = UI.IconPaint.Union(UI.IconPaint.RoundRect(26, 52, 102, 114, 6), UI.IconPaint.Ellipse(64, 52, 38, 38)),
                Color = Violet, Outline = 6f
            };
            var shade = new UI.IconPaint.Layer
            {
                Shape = UI.IconPaint.Union(UI.IconPaint.RoundRect(46, 64, 82, 114, 2), UI.IconPaint.Ellipse(64, 64, 18, 18)),
                Color = new Color(0.12f, 0.06f, 0.2f), Outline = 0f, Shade = 0f
            };
            return _icon = UI.IconPaint.Paint("MMO_DungeonEntrance", new[] { light, shade });
        }

        /// <summary>The entrance keys the player has found, read from their custom data.</summary>
        public static HashSet<string> Found(Player p)
        {
            HashSet<string> found = new HashSet<string>();
            // Keys are stored ';'-joined. Empty pieces are skipped, so an empty saved value yields
            // an empty set.
            if (p != null && p.m_customData.TryGetValue(KeyFound, out string saved))
                foreach (string key in saved.Split(';'))
                    if (key.Length > 0) found.Add(key);
            return found;
        }

        /// <summary>Marks an entrance found and tells the player, the first time only.</summary>
        private static void Discover(Player p, Entrance e)
        {
            HashSet<string> found = Found(p);
            // HashSet.Add is false for a key already found, so the message shows only once.
            if (!found.Add(e.Key)) return;

            p.m_customData[KeyFound] = string.Join(";", found.ToArray());
            p.Message(MessageHud.MessageType.TopLeft, $"Dungeon discovered: {e.Def.name} (levels {e.Def.minLevel}-{e.Def.maxLevel})");
        }

        /// <summary>Sets the player's found set to every known entrance (true) or to none (false)
        /// and rebuilds the map pins. Returns how many entrances the set now names.</summary>
        public static int SetAllFound(Player p, bool found)
        {
            // Names only the entrances known right now; ones added later stay unfound.
            if (found) p.m_customData[KeyFound] = string.Join(";", All.Keys.ToArray()); else p.m_customData.Remove(KeyFound);
            // Unpinning everything lets the next pass pin exactly what the new set names.
            foreach (Entrance e in All.Values) Unpin(e);
            _next = 0f; // pins refresh on the next Tick
            return found ? All.Count : 0;
        }

        private static void Pins(Player me)
        {
            if (Minimap.instance == null) return;

            if (!ReferenceEquals(_pinsOn, Minimap.instance)) // a new map: the old pins went with the old one
            {
                _pinsOn = Minimap.instance;
                foreach (Entrance e in All.Values) e.Pin = null;
            }
            HashSet<string> found = Found(me);
            foreach (Entrance e in All.Values)
            {
                // This is also how pins disappear after the found set is cleared.
                if (!found.Contains(e.Key)) { Unpin(e); continue; }

                if (e.Pin != null) e.Pin.m_pos = PinPos(e); // the door position lands, so does the pin
                else
                {
                    // The pin is rebuilt from the found set each pass, so it is not saved with the
                    // map.
                    e.Pin = Minimap.instance.AddPin(PinPos(e), Minimap.PinType.Icon3, e.PinName, false, false);
                    e.Pin.m_icon = Icon();
                }
            }
        }

        /// <summary>Once the door is known, the pin sits on it; before that, on the site's own
        /// coordinates.</summary>
        private static Vector3 PinPos(Entrance e) => e.DoorFound ? e.DoorPos : e.Position;

        private static void Unpin(Entrance e)
        {
            if (e.Pin != null && Minimap.instance != null) Minimap.instance.RemovePin(e.Pin);
            e.Pin = null;
        }

        /// <summary>The stele: hover shows the dungeon, use cycles the difficulty pick, alt-use opens
        /// the group finder at built dungeons.</summary>
        public class EntranceStone : MonoBehaviour, Hoverable, Interactable
        {
            public Entrance Entrance;

            public string GetHoverText()
            {
                if (Entrance == null) return "";

                DungeonDef def = Entrance.Def;
                // Hosted entrances show a 1-based copy number; built ones show only the total.
                string copies = Entrance.Built
                    ? $"{Entrance.Copies} copies"
                    : $"copy {Entrance.Index + 1} of {Entrance.Copies}";
                string text = $"<color={VioletHex}><b>{def.name}</b></color>\nFive-player dungeon · Levels {def.minLevel}-{def.maxLevel}\n" +
                              $"Up to {def.maxPlayers} players · {copies}";
                if (Mythic.MaxTier > 0) text += Mythic.SteleText(def);
                if (ValheimMMO.Finder.FinderServer.Enabled && Entrance.Built)
                    text += "\n[<color=yellow><b>$KEY_AltPlace</b></color> + <color=yellow><b>$KEY_Use</b></color>] Group finder (or /finder)";
                // Localize expands the $KEY_ tokens into the player's bound keys.
                return Localization.instance == null ? text : Localization.instance.Localize(text);
            }

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                Player player = user as Player;
                // Ignores held-key repeats and anyone but the local player.
                if (hold || Entrance == null || player == null || player != Player.m_localPlayer) return false;

                if (alt && ValheimMMO.Finder.FinderServer.Enabled)
                {
                    ValheimMMO.UI.FinderPanel.Open("d:" + Entrance.Def.id);
                    return true;
                }

                // Without mythic tiers there is nothing to pick, so the use is not consumed.
                if (Mythic.MaxTier <= 0) return false;
                Mythic.CyclePick(Entrance.Def, player);
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

            public string GetHoverName() => Entrance?.Def?.name ?? "";

            public float GetHoverOffset() => 4f;
        }
    }
}
