/*
 * Keeps packs of elite creatures outside the dungeon entrances listed in a JSON database, on the
 * server only. ServerTick runs at most every two seconds and lazily builds one Post per pack,
 * keyed "dungeon/packid", with one Slot per member. While a player is within 150 m of the door,
 * Keep first claims any already tagged creatures through Adopt and then respawns empty slots once
 * their respawn delay has passed. A pack with nobody near for IdleDespawn seconds is destroyed.
 * The Posts dictionary is the shared state, and IsOrphan lets other code check whether a tagged
 * creature still belongs to a live slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Progression;
using ValheimMMO.Raids;
using ValheimMMO.Territory;

namespace ValheimMMO.World
{
    // elite packs guarding the entrances of the built dungeons in open zones: the server spawns them while a player is near
    // and removes them once nobody has been close for a while
    public static class ApproachElites
    {
        /// <summary>
        /// ZDO string key holding the post key "dungeon/packid" on every spawned member; Adopt and
        /// IsOrphan match creatures on it.
        /// </summary>
        public const string KeyTag = "ValheimMMO.Approach";
        public const float ActiveRange = 110f;
        public const float IdleDespawn = 300f;       // seconds without a player near before a pack is removed
        public const float Lane = 5f;                // metres either side of the line out from the door that stay clear
        public const float LaneLength = 16f;         // how far out from the door the clear lane reaches

        private static ConfigEntry<bool> _enabled;
        static WorldGenerator _gen;
        /// <summary>
        /// Time.time of the next allowed ServerTick pass, moved two seconds ahead on each pass.
        /// </summary>
        static float _next;
        public static ApproachDb Db { get; private set; } = new ApproachDb();
        public static bool On => _enabled != null && _enabled.Value;
        public static int Spawned { get; private set; }
        public static int Removed { get; private set; }

        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Dungeons", "ApproachElites", false,
                "Elite packs stand outside the entrances of the built dungeons (Assets/dungeon_approaches.json), a few levels over the zone's creatures, only in zones open on this realm. Off until it has been tried in the game");
        }
        public static void Load(string path)
        {
            try
            {
                string text = DataFiles.Text(path);
                // A missing or empty file, or JSON that deserializes to null, yields an empty
                // database, so ServerTick has no approaches to walk.
                Db = string.IsNullOrEmpty(text) ? new ApproachDb() : JsonConvert.DeserializeObject<ApproachDb>(text) ?? new ApproachDb();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Dungeon approaches: could not read dungeon_approaches.json: " + ex.Message);
                Db = new ApproachDb();
            }
        }

        // --- the server side: keep the packs of every open dungeon ---

        static readonly Dictionary<string, Post> Posts = new Dictionary<string, Post>();

        public static Vector3 PackCenter(VaultLayout layout, ApproachPack pack)
        {
            // The pack's right value is taken along the door's local x and its outward value along
            // local minus z; with yaw 90, right 0 and outward 10, the rotated offset is (-10, 0,
            // 0).
            Vector3 door = RaidDefs.Entrance(layout);
            Quaternion rot = Quaternion.Euler(0f, RaidDefs.Yaw(layout), 0f);
            return door + rot * new Vector3(pack.right, 0f, -pack.outward);
        }

        // is this spot in the clear lane straight out in front of the door
        public static bool InLane(float right, float outward) => Mathf.Abs(right) < Lane && outward < LaneLength;

        // members of a pack stand on a circle, turned by the pack id so packs do not line up
        public static Vector2 SlotOffset(ApproachPack pack, int k, int total)
        {
            // A lone member stands on the pack centre.
            if (total <= 1) return Vector2.zero;
            // The even share of the circle, k*2π/total, is turned by the pack id's hash modulo 7,
            // which can be negative, so the turn lies between -6 and 6 radians.
            float ang = k * Mathf.PI * 2f / total + pack.id.GetHashCode() % 7;
            // The circle radius is capped by the member count: four members give 2 + 3.2 = 5.2 m,
            // so a pack radius of 8 is cut to 5.2.
            float r = Mathf.Min(pack.radius, 2f + total * 0.8f);
            return new Vector2(Mathf.Cos(ang) * r, Mathf.Sin(ang) * r);
        }
        /// <summary>
        /// Reused buffer for FindSectorObjects in Adopt, cleared before each search.
        /// </summary>
        static readonly List<ZDO> Found = new List<ZDO>();

        sealed class Post
        {
            public string Key;
            public ApproachDef Def;
            public ApproachPack Pack;
            public VaultLayout Layout;
            public readonly List<Slot> Slots = new List<Slot>();
            /// <summary>
            /// Set on the first Keep so saved members are claimed before new ones spawn; IsOrphan
            /// answers false until then.
            /// </summary>
            public bool Adopted;
            public bool Active;
            public float LastNear = -10000f;
        }

        sealed class Slot
        {
            public string Prefab;
            public string Rank;
            public int Stars;
            public ZDOID Zdo = ZDOID.None;
            /// <summary>
            /// Starts far in the past so a slot that never had a creature passes the respawn check
            /// at once.
            /// </summary>
            public float DeadSince = -10000f;
        }

        public static void ServerTick()
        {
            // When the feature is off, active packs are destroyed and all posts dropped, so
            // turning it on again rebuilds and re-adopts from scratch.
            if (!On)
            {
                if (Posts.Count > 0)
                {
                    foreach (var p in Posts.Values)
                    {
                        if (p.Active) Despawn(p);
                    }
                    Posts.Clear();
                }
                return;
            }
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null || ZoneSystem.instance == null || ZDOMan.instance == null)
            {
                // Posts are cleared only once ZNet is gone, as when leaving the world; on a client
                // or during loading the tick just waits.
                if (ZNet.instance == null)
                {
                    Posts.Clear();
                    _gen = null;
                }
                return;
            }
            if (Time.time < _next) return;
            _next = Time.time + 2f;

            // A different generator instance means another world, whose posts would hold ZDOIDs
            // that belong to nothing.
            if (WorldGenerator.instance != _gen)
            {
                Posts.Clear();
                _gen = WorldGenerator.instance;
            }
            if (_gen == null) return;

            List<Vector3> players = PlayerPositions();
            foreach (ApproachDef def in Db.approaches)
            {
                DungeonDef dungeon = DungeonData.Get(def.dungeon);
                // A closed zone or missing layout keeps no pack alive, but existing active posts
                // still wait out the idle time before despawning.
                if (dungeon?.layout == null || !ZoneOpen(def))
                {
                    foreach (ApproachPack idlePack in def.packs)
                    {
                        if (Posts.TryGetValue(def.dungeon + "/" + idlePack.id, out Post idle) && idle.Active && Time.time - idle.LastNear > IdleDespawn)
                            Despawn(idle);
                    }
                    continue;
                }
                Vector3 door = RaidDefs.Entrance(dungeon.layout);
                // "Near" is within ActiveRange + 40 = 150 m of the door on the XZ plane, for any
                // player.
                bool near = players.Any(p => Utils.DistanceXZ(p, door) < ActiveRange + 40f);
                foreach (ApproachPack pack in def.packs)
                {
                    Post post = PostOf(def, pack, dungeon.layout);
                    if (near)
                    {
                        post.LastNear = Time.time;
                        post.Active = true;
                        Keep(post);
                    }
                    else if (post.Active && Time.time - post.LastNear > IdleDespawn)
                    {
                        Despawn(post);
                    }
                }
            }
        }

        // the approach follows the per-realm zone gate
        static bool ZoneOpen(ApproachDef def) => !Enum.TryParse(def.biome, out Heightmap.Biome biome) || OpenZones.IsOpen(biome);
        /// <summary>
        /// A post keeps the def, pack and layout it was first built with. Member counts are clamped
        /// to 0..8 and stars to 0..3, so a line with count 12 and stars 5 becomes 8 slots of 3
        /// stars.
        /// </summary>
        static Post PostOf(ApproachDef def, ApproachPack pack, VaultLayout layout)
        {
            string key = def.dungeon + "/" + pack.id;
            if (Posts.TryGetValue(key, out Post post)) return post;
            post = new Post { Key = key, Def = def, Pack = pack, Layout = layout };
            foreach (ApproachMember line in pack.members)
            {
                for (int i = 0; i < Mathf.Clamp(line.count, 0, 8); i++)
                    post.Slots.Add(new Slot { Prefab = line.prefab, Rank = line.rank, Stars = Mathf.Clamp(line.stars, 0, 3) });
            }
            Posts[key] = post;
            return post;
        }
        /// <summary>
        /// Collects the reference positions of ready peers plus the local player, so a hosting
        /// player also counts.
        /// </summary>
        static List<Vector3> PlayerPositions()
        {
            var list = new List<Vector3>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.IsReady()) list.Add(peer.GetRefPos());
            }
            if (Player.m_localPlayer != null) list.Add(Player.m_localPlayer.transform.position);
            return list;
        }

        static void Keep(Post post)
        {
            if (!post.Adopted) Adopt(post);
            // The respawn delay is never below 60 seconds.
            float respawn = Mathf.Max(60f, post.Def.respawn);
            for (int i = 0; i < post.Slots.Count; i++)
            {
                Slot slot = post.Slots[i];
                bool gone = slot.Zdo.IsNone() || ZDOMan.instance.GetZDO(slot.Zdo) == null;
                if (gone)
                {
                    // The first tick that finds a slot's creature gone clears the id and starts
                    // its respawn clock.
                    if (!slot.Zdo.IsNone()) { slot.Zdo = ZDOID.None; slot.DeadSince = Time.time; }
                    if (Time.time - slot.DeadSince < respawn) continue;
                    Character made = Spawn(post, i, slot);
                    // Setting DeadSince to now - respawn + 30 makes the elapsed time respawn - 30,
                    // so the slot retries after 30 seconds.
                    if (made == null) { slot.DeadSince = Time.time - respawn + 30f; continue; }  // no spot now, retry later
                    slot.Zdo = made.GetComponent<ZNetView>().GetZDO().m_uid;
                }
            }
        }
        /// <summary>
        /// Searches around the zone of the pack centre for creatures tagged with this post's key.
        /// Each match takes the first free slot of the same prefab name, and any surplus is
        /// destroyed: three saved creatures for two matching slots leave the third removed.
        /// </summary>
        static void Adopt(Post post)
        {
            post.Adopted = true;
            Found.Clear();
            Vector3 seat = PackCenter(post.Layout, post.Pack);
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(seat), new SimulationDistance(1, 0, false), Found, null);
            foreach (ZDO z in Found)
            {
                if (z.GetString(KeyTag, "") != post.Key) continue;
                var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                Slot slot = prefab == null ? null : post.Slots.FirstOrDefault(s => s.Zdo.IsNone() && s.Prefab == prefab.name);
                if (slot != null) slot.Zdo = z.m_uid;
                else DestroyZdo(z);
            }
        }

        /// <summary>
        /// A key that names no known dungeon and pack is an orphan. An unknown or not yet adopted
        /// post cannot decide, so the answer is false. Otherwise the creature is an orphan when no
        /// slot holds its id.
        /// </summary>
        public static bool IsOrphan(ZDOID id, string key)
        {
            string[] parts = key.Split('/');
            ApproachDef def = parts.Length == 2 ? Db.approaches.FirstOrDefault(a => a.dungeon == parts[0]) : null;
            if (def == null || !def.packs.Any(p => p.id == parts[1])) return true;
            if (!Posts.TryGetValue(key, out Post post) || !post.Adopted) return false;
            return !post.Slots.Any(s => s.Zdo == id);
        }

        static Character Spawn(Post post, int k, Slot slot)
        {
            GameObject palette = ZNetScene.instance.GetPrefab(slot.Prefab);
            if (palette == null || palette.GetComponent<Character>() == null)
            {
                Plugin.Log.LogWarning("Dungeon approach " + post.Key + ": no creature '" + slot.Prefab + "'");
                return null;
            }
            if (!Spot(post, k, out Vector3 pos)) return null;

            Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            GameObject obj = UnityEngine.Object.Instantiate(palette, pos, rot);
            Character character = obj.GetComponent<Character>();
            ZNetView view = obj.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                UnityEngine.Object.Destroy(obj);
                return null;
            }
            // The tag is written on the ZDO so that Adopt can reclaim the creature after a
            // restart.
            view.GetZDO().Set(KeyTag, post.Key);
            // Stars map to level 1 + stars, so 2 stars give level 3; with 0 stars the prefab's own
            // level stands.
            if (slot.Stars > 0) character.SetLevel(1 + slot.Stars);
            // Only the rank "champion", in any case, gives Champion; every other value gives
            // Elite.
            MobLevels.SetRank(character, string.Equals(slot.Rank, "champion", StringComparison.OrdinalIgnoreCase) ? MobRank.Champion : MobRank.Elite);
            character.GetBaseAI()?.SetPatrolPoint();
            Spawned++;
            return character;
        }
        static bool Spot(Post post, int k, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (ZoneSystem.instance == null || WorldGenerator.instance == null) return false;
            Vector3 door = RaidDefs.Entrance(post.Layout);
            Quaternion rot = Quaternion.Euler(0f, RaidDefs.Yaw(post.Layout), 0f);
            float sea = ZoneSystem.instance.m_waterLevel;
            // Seeded from the post key plus slot index, so a slot's retry offsets follow a
            // repeatable sequence.
            var rng = new System.Random((post.Key + k).GetHashCode());
            for (int attempt = 0; attempt < 8; attempt++)
            {
                Vector2 jitter = SlotOffset(post.Pack, k, post.Slots.Count);
                // After the first try, each axis is pushed by up to ±2*attempt metres, so the
                // search widens with every attempt.
                if (attempt > 0) jitter += new Vector2((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f) * 4f * attempt;
                float right = post.Pack.right + jitter.x;
                float outward = post.Pack.outward + jitter.y;
                if (InLane(right, outward)) continue;
                Vector3 world = door + rot * new Vector3(right, 0f, -outward);
                // An unloaded zone ends the search; Keep then retries in 30 seconds.
                if (!ZoneSystem.instance.IsZoneLoaded(world)) return false;
                if (!ZoneSystem.instance.GetGroundHeight(world, out float ground)) continue;
                if (ground < sea + 0.6f) continue;                                  // not on the shore
                if (Camps.IsInCamp(world)) continue;                                // not inside a camp
                if (Camps.ZoomAreaCamp(world, 30f) != null) continue;               // nor near one
                if (InWard(world)) continue;                                       // nor on warded ground
                // The spot is rejected when the ground 3 m away in any axis direction differs by
                // more than 2.5 m.
                if (Slope(world) > 2.5f) continue;
                pos = new Vector3(world.x, ground + 0.3f, world.z);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the spot itself and four points 6 m out along x and z.
        /// </summary>
        static bool InWard(Vector3 p) => Access.WardAt(p)
            || Access.WardAt(p + new Vector3(6f, 0f, 0f)) || Access.WardAt(p - new Vector3(6f, 0f, 0f))
            || Access.WardAt(p + new Vector3(0f, 0f, 6f)) || Access.WardAt(p - new Vector3(0f, 0f, 6f));

        static float Slope(Vector3 p)
        {
            float c, worst = 0f;
            // 99 stands for unknown ground, which always exceeds the 2.5 limit in Spot.
            if (!ZoneSystem.instance.GetGroundHeight(p, out c)) return 99f;
            foreach (Vector2 d in new[] { Vector2.right, Vector2.left, Vector2.up, Vector2.down })
            {
                if (!ZoneSystem.instance.GetGroundHeight(p + new Vector3(d.x, 0f, d.y) * 3f, out float g)) return 99f;
                worst = Mathf.Max(worst, Mathf.Abs(g - c));
            }
            return worst;
        }

        static void Despawn(Post post)
        {
            // DeadSince is reset so the next activation spawns at once; Adopted stays true, so no
            // new adoption search runs.
            post.Active = false;
            foreach (Slot slot in post.Slots)
            {
                ZDO z = slot.Zdo.IsNone() ? null : ZDOMan.instance.GetZDO(slot.Zdo);
                if (z != null) DestroyZdo(z);
                slot.Zdo = ZDOID.None;
                slot.DeadSince = -10000f;
            }
        }
        /// <summary>
        /// A loaded instance is claimed and destroyed through the scene; otherwise this session
        /// takes ownership of the bare ZDO and destroys it. Removed counts both cases.
        /// </summary>
        static void DestroyZdo(ZDO z)
        {
            Removed++;
            ZNetView view = ZNetScene.instance.FindInstance(z);
            if (view != null && view.IsValid())
            {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }

        /// <summary>
        /// Builds a snapshot of every post for diagnostics; a slot counts as alive only while its
        /// ZDO still exists.
        /// </summary>
        public static object Report()
        {
            return Posts.Values.Select(p => new
            {
                key = p.Key,
                active = p.Active,
                on = On,
                slots = p.Slots.Select(s => new
                {
                    prefab = s.Prefab,
                    rank = s.Rank,
                    stars = s.Stars,
                    alive = !s.Zdo.IsNone() && ZDOMan.instance.GetZDO(s.Zdo) != null
                }).ToArray()
            }).ToArray();
        }
    }
}
