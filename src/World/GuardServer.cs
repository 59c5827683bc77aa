using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.World
{
    // The camp guards: a few at each outpost, on their posts, fighting hostile creatures and anyone who strikes them.
    [HarmonyPatch]
    public static class GuardServer
    {
        public const string KeyGuard = "ValheimMMO.CampGuard";
        public const string KeySlot = "ValheimMMO.CampGuardSlot";
        public const string KeyDamage = "ValheimMMO.GuardDamage";
        public const string KeyClaimed = "ValheimMMO.GuardClaimed";
        public const float ActiveRange = 150f;               // a camp wakes when a player comes this close to its area
        public const float IdleDespawn = 300f;               // and sleeps again this long after the last one left
        public const float HostileSeconds = 60f;             // a player who struck a guard stays a foe this long
        public const float LeashDistance = 5f;
        public const float LeashSeconds = 12f;
        public const float TakeBeyond = 5f;
        public const float LeashBeyond = 10f;
        public const float FallbackSeconds = 45f;            // a creature the guards cannot handle in this long is banished
        public const float BossGrace = 2f;                   // a boss is banished after this long in camp
        public const float ClaimShare = 0.5f;                // the guards' share of a kill that makes it theirs
        /// <summary>
        /// The scan skips any body above this height.
        /// </summary>
        private const float KillCreditHeight = 1000f;
        public const float ProvokedSeconds = 10f;
        public const float ProvokedHoldSeconds = 60f;

        public static ConfigEntry<bool> Enabled;          // on, every camp is watched and hostile creatures that come in are punished
        public static ConfigEntry<int> PerCamp;           // guards at each outpost
        public static ConfigEntry<int> RepLoss;           // reputation lost for killing one
        public static ConfigEntry<float> RespawnMinutes;  // a slain guard comes back after this long
        public static ConfigEntry<float> StrayBossMinutes; // a boss that strays in banished once untouched this long

        public static ConfigEntry<HoldRange> HoldCreatures;  // which creatures the server runs around camps (so the guards can fight them)
        public enum HoldRange { Watch, Zones }               // the camp's watch and a little beyond, or every creature in its map squares
        public const float HoldMargin = 25f;                 // watch distance allowance

        private static bool _zonesReady;                     // the held zones are built for the current camps
        private static WorldGenerator _gen;                  // noticing a world change
        private static float _next;                          // the next pass
        /// <summary>
        /// A test value above 0 overrides the setting; the default 5 minutes is 300 s.
        /// </summary>
        private static float StrayBossSeconds =>
            TestStrayBossSeconds > 0f ? TestStrayBossSeconds : (StrayBossMinutes?.Value ?? 5f) * 60f;

        public static float TestStrayBossSeconds;

        public static bool IsGuard(Character c) => CampGuard.IsGuard(c);

        public static void Bind(ConfigFile config)
        {
            Enabled = Core.ServerConfig.Bind(config, "Camps", "Guards", true,
                "Camps are watched by guards who chase and kill hostile creatures that come in (no rewards from their kills); off: the old sanctuary ward banishes them");
            PerCamp = Core.ServerConfig.Bind(config, "Camps", "GuardsPerCamp", 3,
                "Guards at each outpost (the Meadows Camp, the biggest, has one more); 1-6");
            RespawnMinutes = Core.ServerConfig.Bind(config, "Camps", "GuardRespawnMinutes", 3f,
                "A slain guard comes back after this many minutes");
            StrayBossMinutes = Core.ServerConfig.Bind(config, "Camps", "StrayBossMinutes", 5f,
                "A boss that strays into a camp is banished once no player has hit it for this many minutes (world event bosses: at once)");
            RepLoss = Core.ServerConfig.Bind(config, "Camps", "GuardKillRepLoss", 500,
                "Reputation with the camp a player loses for killing one of its guards (in points of the first scale; the live scale doubles it: 500 is 1000)");
            HoldCreatures = Core.ServerConfig.Bind(config, "Camps", "ServerHoldsCreatures", HoldRange.Watch,
                "Which creatures around a camp the server always runs (so its guards can fight them): " +
                "Watch = within the guards' watch and 25 m beyond; " +
                "Zones = every creature in the camp's map squares, up to ~190 m across (the old rule: more work for the server, wildlife near camps lagged with it)");
        }

        /// <summary>
        /// Guards run only with at least one guard prefab registered; an unbound setting counts as
        /// on.
        /// </summary>
        public static bool GuardsOn => (Enabled == null || Enabled.Value) && CampGuardPrefabs.Registered.Count > 0;

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        // ---- The posts ----------------------------------------------------------------------

        private sealed class Slot { public Vector3 Post; public ZDOID Zdo = ZDOID.None; public float DeadSince = -10000f; public float AwaySince = -1f; }

        private sealed class Post
        {
            public Camps.Camp Camp;
            public float Area;
            public float Ward;
            public float Edge;                               // the palisade
            public bool Active;
            public bool Adopted;                             // looked for leftover guards already
            public int Kills;
            public int Banished;
            public int Deaths;
            public readonly List<Slot> Slots = new List<Slot>();
            public float LastNear = -10000f;
        }

        // How far a camp reaches: its ward, or a little past its palisade.
        public static float AreaOf(Camps.Camp camp)
        {
            var plan = Builds.CampBuilder.Plan(camp.Id);
            // Without a plan the palisade is taken 5 m inside the ward, so the area is ward + 5.
            float palisade = plan?.palisade != null ? plan.palisade.radius : Camps.WardRadiusOf(camp) - 5f;
            // The ward, or 10 m past the palisade if that is farther: ward 30, palisade 28 gives
            // 38.
            return Mathf.Max(Camps.WardRadiusOf(camp), palisade + 10f);
        }

        /// <summary>
        /// Same fallback as AreaOf: 5 m inside the ward without a palisade.
        /// </summary>
        public static float EdgeOf(Camps.Camp camp)
            => Builds.CampBuilder.Plan(camp.Id)?.palisade != null
                ? Builds.CampBuilder.Plan(camp.Id).palisade.radius
                : Camps.WardRadiusOf(camp) - 5f;

        // The starter camp has one more, the capital three more.
        public static int GuardsOf(Camps.Camp camp)
            => Mathf.Clamp((PerCamp?.Value ?? 3) + (camp.Id == "starter" ? 1 : camp.Id == "capital" ? 3 : 0), 1, 7);

        // The posts: the plan's guard posts, or else rows by the gates just inside the palisade.
        private static List<Vector3> PostsOf(Camps.Camp camp, int n)
        {
            var plan = Builds.CampBuilder.Plan(camp.Id);
            var planned = Builds.Gates.GuardPosts(plan, Builds.CampBuilder.ThemeName(camp.Id), n);
            // Planned posts are offsets from the camp's centre.
            if (planned != null) return planned.Select(p => Grounded(camp, camp.Position + p)).ToList();

            // Without planned gates, two gates at 90 and 270 degrees.
            var gates = plan?.palisade?.gates != null && plan.palisade.gates.Count > 0
                ? plan.palisade.gates
                : new List<float> { 90f, 270f };
            // Four metres inside the palisade, or inside the fallback edge (ward minus 5) without
            // a plan.
            float radius = (plan?.palisade != null ? plan.palisade.radius : Camps.WardRadiusOf(camp) - 5f) - 4f;
            var posts = new List<Vector3>();
            for (int i = 0; i < n; i++)
            {
                // Sin for x and cos for z: a gate at 0 degrees faces +z, one at 90 degrees faces
                // +x.
                float angle = gates[i % gates.Count] * Mathf.Deg2Rad;
                var outward = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                // The outward direction turned a quarter on the ground plane, the direction along
                // the palisade.
                var side = new Vector3(outward.z, 0f, -outward.x);
                int row = i / gates.Count;
                // Extra guards at a gate stand in rows beside it: row 0 on the gate line, then
                // +2.5, -2.5, +5, -5 m along the wall. With two gates and four guards, guards 2
                // and 3 stand 2.5 m beside guards 0 and 1.
                float offset = row == 0 ? 0f : (row % 2 == 1 ? 2.5f : -2.5f) * ((row + 1) / 2);
                posts.Add(Grounded(camp, camp.Position + outward * radius + side * offset));
            }
            return posts;
        }

        // On the camp's shaped ground where it is fully shaped, else on the terrain.
        private static Vector3 Grounded(Camps.Camp camp, Vector3 p)
        {
            var shaper = Builds.CampBuilder.Get(camp)?.Build?.Shaper;
            // Only fully shaped ground (mask 0.999 or more) is used; at the blended rim the real
            // ground height is taken, then the generator's height if that fails.
            if (shaper != null && shaper.Mask(p.x, p.z) >= 0.999f) p.y = shaper.Height(p.x, p.z);
            else if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float h)) p.y = h;
            else if (WorldGenerator.instance != null) p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
            return p;
        }

        /// <summary>
        /// One per player: the camp they last attacked and when it ends.
        /// </summary>
        private sealed class Hostility { public string Camp; public string Name; public float Until; }

        // The counts so far.
        public static int Spawned { get; private set; }
        public static int Claimed { get; private set; }
        public static int GuardKills { get; private set; }
        public static readonly List<string> Log = new List<string>();
        private static void Note(string line)
        {
            Log.Add($"{Time.time:0.0} {line}");
            // Only the last 80 lines are kept; the report shows 30 of them.
            if (Log.Count > 80) Log.RemoveAt(0);
            Plugin.Log.LogInfo("Camp guards: " + line);
        }

        // Creatures the server keeps running: within the held zones, and (Watch) inside a camp's watch reach plus a margin.
        public static bool HoldsCreatureAt(Vector3 pos)
        {
            // The zone set is a quick first test; with no zones built nothing is held.
            if (!_zonesReady || !HeldZones.Contains(ZoneSystem.GetZone(pos))) return false;  // nothing around any camp
            if (HoldCreatures != null && HoldCreatures.Value == HoldRange.Zones) return true; // the old rule: every creature in a camp's squares
            foreach (var hold in HeldCircles)
                if (Utils.DistanceXZ(hold.Key, pos) <= hold.Value) return true;              // Watch (the default): the guards' watch and a margin
            return false;
        }

        // Built once from the camps, and again after a reset.
        private static readonly HashSet<Vector2s> HeldZones = new HashSet<Vector2s>();
        private static readonly List<KeyValuePair<Vector3, float>> HeldCircles = new List<KeyValuePair<Vector3, float>>();
        private static void EnsureZones(List<Camps.Camp> camps)
        {
            if (_zonesReady) return;
            HeldZones.Clear(); HeldCircles.Clear();
            foreach (var camp in camps) {
                // A camp's area plus 25 m; zones are taken over the square around that circle, so
                // Zones mode holds more than Watch.
                float area = AreaOf(camp) + HoldMargin;                  // the watch plus a short run
                HeldCircles.Add(new KeyValuePair<Vector3, float>(camp.Position, area));
                var lo = ZoneSystem.GetZone(camp.Position - new Vector3(area, 0f, area)); // the camp's squares
                var hi = ZoneSystem.GetZone(camp.Position + new Vector3(area, 0f, area));
                for (int x = lo.x; x <= hi.x; x++)
                    for (int z = lo.y; z <= hi.y; z++) HeldZones.Add(new Vector2s(x, z));
            }
            // Stays not ready while no zone was added, so the build is tried again next pass.
            _zonesReady = HeldZones.Count > 0;
        }

        public static void ServerTick()
        {
            // Only on the server with its scene up; state is dropped only once ZNet itself is
            // gone.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null || ZoneSystem.instance == null || ZDOMan.instance == null) { if (ZNet.instance == null) Reset(); return; }
            // WorldGenerator.instance changes with the world: the old world's posts, hostilities
            // and zones are dropped and leftovers are adopted again.
            if (WorldGenerator.instance != _gen) { Reset(); _gen = WorldGenerator.instance; }  // a new world (or the first): start over, adopting leftovers once
            // One pass a second at most.
            if (Time.time < _next) return;
            _next = Time.time + 1f;

            if (!GuardsOn)                                       // guards switched off while running: stand them down
            {
                // Despawn runs only while some camp is awake, not on every pass while off.
                if (Posts.Values.Any(p => p.Active)) foreach (var post in Posts.Values) Despawn(post);
                // With the zones cleared and not ready, HoldsCreatureAt holds nothing.
                _zonesReady = false; HeldZones.Clear();          // and hold nothing until they are back on
                return;
            }

            var camps = Camps.All;
            if (camps.Count == 0) return;
            EnsureZones(camps);

            var players = PlayerPositions();
            ActivePosts.Clear();
            foreach (var camp in camps)
            {
                if (!Posts.TryGetValue(camp.Id, out var post))
                {
                    post = new Post { Camp = camp, Area = AreaOf(camp), Ward = Camps.WardRadiusOf(camp), Edge = EdgeOf(camp) };
                    // The slots and their posts are fixed when the post is first made; a change to
                    // the guard count shows only after a reset or world change.
                    foreach (var p in PostsOf(camp, GuardsOf(camp))) post.Slots.Add(new Slot { Post = p });
                    Posts[camp.Id] = post;
                }
                bool near = false;
                foreach (var p in players)
                    if (Utils.DistanceXZ(p, camp.Position) < ActiveRange + post.Area) { near = true; break; }
                if (near) { post.LastNear = Time.time; post.Active = true; Keep(post); ActivePosts.Add(post); }
                else if (post.Active && Time.time - post.LastNear > IdleDespawn) Despawn(post);
            }
            if (ActivePosts.Count > 0) Scan();

            if (Hostile.Count > 0)
            {
                // Expired entries are collected before removal, since a dictionary cannot change
                // while it is enumerated.
                foreach (var id in Hostile.Where(kv => Time.time > kv.Value.Until).Select(kv => kv.Key).ToList()) Hostile.Remove(id);
            }
        }

        private static void Reset()
        {
            Posts.Clear(); Hostile.Clear(); InsideSince.Clear(); GuardDamageSeen.Clear(); ActivePosts.Clear(); HeldZones.Clear();
            _zonesReady = false; _gen = null;
        }

        // Players everywhere, including the one in single player.
        private static List<Vector3> PlayerPositions()
        {
            var list = new List<Vector3>();
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer.IsReady()) list.Add(peer.GetRefPos());
            // The server's own player, if it plays, is added apart from the peers.
            if (Player.m_localPlayer != null) list.Add(Player.m_localPlayer.transform.position);
            return list;
        }

        // The first pass picks up the camp's surviving guards instead of stacking new ones on them; slain ones come back in time.
        private static void Keep(Post post)
        {
            if (!post.Adopted) Adopt(post);
            // At least 0.1 minutes (6 s); the default 3 minutes is 180 s.
            float respawn = Mathf.Max(0.1f, RespawnMinutes?.Value ?? 3f) * 60f;
            for (int i = 0; i < post.Slots.Count; i++)
            {
                var slot = post.Slots[i];
                // While its ZDO exists the slot counts as filled, even without a live object
                // nearby.
                if (!slot.Zdo.IsNone() && ZDOMan.instance.GetZDO(slot.Zdo) != null) { Leash(slot); continue; }
                // The ZDO is gone: the guard died or was removed, and its respawn clock starts
                // now.
                if (!slot.Zdo.IsNone()) { slot.Zdo = ZDOID.None; slot.DeadSince = Time.time; }
                if (Time.time - slot.DeadSince < respawn) continue;
                var guard = Spawn(post, i, slot);
                // A failed spawn is retried 30 s later: DeadSince is set so that Time.time -
                // DeadSince reaches the respawn time in 30 s, whatever the respawn setting.
                if (guard == null) slot.DeadSince = Time.time - respawn + 30f;
                else slot.Zdo = guard.GetComponent<ZNetView>().GetZDO().m_uid;
            }
        }

        // On the ground at the post, a step above it.
        private static Vector3 OnGround(Vector3 pos)
        {
            pos.y = (ZoneSystem.instance.GetGroundHeight(pos, out float h) ? h : WorldGenerator.instance.GetHeight(pos.x, pos.z)) + 0.3f;
            return pos;
        }

        // A guard held by a player's game is taken back. A guard away from its post with no live target, for a while and
        // without getting closer, is put back on its post, on the ground.
        private static void Leash(Slot s)
        {
            var go = ZNetScene.instance.FindInstance(s.Zdo);
            var character = go != null ? go.GetComponent<Character>() : null;
            var guard = CampGuard.Of(character);
            var view = character != null ? character.GetComponent<ZNetView>() : null;
            // A live guard owned by a client is claimed back; a dead one is left to its owner.
            if (guard != null && view != null && view.IsValid() && !view.IsOwner() && !character.IsDead())
            {
                view.ClaimOwnership();           // a client took it over: back to the server
                Note($"a guard held by a player's game: taken back");
            }
            // Anything but a live server-owned guard clears the away clock, so the count starts
            // over once it is back in hand.
            if (guard == null || guard.Ai == null || view == null || !view.IsValid() || !view.IsOwner() || character.IsDead())
            { s.AwaySince = -1f; return; }

            if (guard.Place())           // placed: give it its post
            { guard.Post = s.Post; guard.Facing = GuardAI.Outward(guard.Center, s.Post); guard.HasPost = true; }

            var target = CampGuard.AiTarget(guard.Ai);
            // A live target, or standing within 5 m of the post, means it is not away.
            if ((target != null && !target.IsDead()) || Utils.DistanceXZ(character.transform.position, s.Post) < LeashDistance) { s.AwaySince = -1f; return; }
            // The first pass away only starts the clock.
            if (s.AwaySince < 0f) { s.AwaySince = Time.time; return; }
            // A guard still making its way home is left to it.
            if (Time.time - s.AwaySince < LeashSeconds || Time.time - guard.HomeProgressAt < LeashSeconds) return;
            // Reached after 12 s away and 12 s without progress home; the clock is cleared for
            // next time.
            s.AwaySince = -1f;

            // 0.3 m above the ground at the post.
            var pos = OnGround(s.Post);
            Note($"a guard stood {Utils.DistanceXZ(character.transform.position, s.Post):0.0} m off its post: put back");
            character.transform.position = pos;  // on the body, now
            var body = character.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = pos;             // the rigidbody, too
                if (!body.isKinematic) body.velocity = Vector3.zero;
            }
            view.GetZDO().SetPosition(pos);      // and the saved place: a reload keeps it at its post
        }

        private static void Adopt(Post post)
        {
            // Marked first, so a camp is searched once per reset even when nothing is found.
            post.Adopted = true;
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(post.Camp.Position), new SimulationDistance(2, 0, false), Found);
            foreach (var z in Found)
            {
                if (z.GetString(KeyGuard, "") != post.Camp.Id) continue;
                int k = z.GetInt(KeySlot, -1);
                // A guard goes back into its saved slot only if that slot is in range and still
                // free; a duplicate, or a slot beyond the current count after the count was
                // lowered, is destroyed.
                if (k >= 0 && k < post.Slots.Count && post.Slots[k].Zdo.IsNone()) post.Slots[k].Zdo = z.m_uid;
                else DestroyZdo(z);                            // no place for it: removed whole
            }
        }

        private static Character Spawn(Post post, int k, Slot slot)
        {
            var prefab = ZNetScene.instance.GetPrefab(CampGuardPrefabs.PrefabName(post.Camp.Id));
            if (prefab == null || prefab.GetComponent<Character>() == null) return null;
            // On the post, on the ground, clear of debris, facing away from the camp's centre.
            var spot = slot.Post;
            spot = Quests.GuardGround.Free(OnGround(spot), 4f);
            // Facing away from the centre; within 0.1 m of it there is no direction, so the
            // default rotation.
            var away = spot - post.Camp.Position; away.y = 0f;
            var go = UnityEngine.Object.Instantiate(prefab, spot, away.sqrMagnitude > 0.01f ? Quaternion.LookRotation(away) : Quaternion.identity);

            var character = go.GetComponent<Character>();
            var view = go.GetComponent<ZNetView>();
            // An instance without a valid network view is destroyed and the slot retries later.
            if (character == null || view == null || !view.IsValid()) { UnityEngine.Object.Destroy(go); return null; }

            var z = view.GetZDO();
            // The camp and slot on the ZDO let Adopt find the guard again after a reload.
            z.Set(KeyGuard, post.Camp.Id);
            z.Set(KeySlot, k);
            // Random.Range with ints excludes the maximum, so the seed lies between 1 and
            // int.MaxValue - 1, never 0.
            z.Set("ValheimMMO.GuardSeed", UnityEngine.Random.Range(1, int.MaxValue));

            var ai = character.GetBaseAI();
            ai?.SetPatrolPoint();

            MobLevels.SetRank(character, MobRank.Normal);
            MobLevels.SetZoneLevel(character, CampGuardPrefabs.LevelOf(post.Camp.Id));
            Spawned++;
            return character;
        }

        private static void Despawn(Post post)
        {
            post.Active = false;
            foreach (var slot in post.Slots)
            {
                var z = slot.Zdo.IsNone() ? null : ZDOMan.instance?.GetZDO(slot.Zdo);
                if (z != null) DestroyZdo(z);
                slot.Zdo = ZDOID.None;
                // So the next wake fills every slot at once instead of waiting out the respawn
                // time.
                slot.DeadSince = -10000f;
            }
        }

        // Through the live object when there is one, else the ZDO alone.
        private static void DestroyZdo(ZDO z)
        {
            // A live object is claimed and destroyed through the scene; otherwise this peer takes
            // the ZDO's ownership before destroying it.
            var view = ZNetScene.instance.FindInstance(z);
            if (view != null && view.IsValid()) { view.ClaimOwnership(); ZNetScene.instance.Destroy(view.gameObject); }
            else { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
        }

        // ---- The watch ----------------------------------------------------------------------

        private static readonly Dictionary<string, Post> Posts = new Dictionary<string, Post>();
        private static readonly Dictionary<ZDOID, Hostility> Hostile = new Dictionary<ZDOID, Hostility>();
        private static readonly List<Post> ActivePosts = new List<Post>();   // the awake camps, picked each pass

        private static readonly List<ZDO> Found = new List<ZDO>();

        // Whether a guard at this ZDO no longer belongs to its post.
        public static bool IsOrphan(ZDOID id, string camp)
        {
            // Before any post exists nothing is judged, so guards loaded before the first pass are
            // left alone.
            if (Posts.Count == 0) return false;
            if (!Posts.TryGetValue(camp, out var post)) return true;
            // Until the post has adopted, no guard is an orphan, so leftovers are never removed
            // before Adopt could give them back their slots.
            return post.Adopted && !post.Slots.Any(s => s.Zdo == id);
        }
        private static readonly Dictionary<Character, float> Provoked = new Dictionary<Character, float>();

        public sealed class TestDeath { public bool Claimed; public bool LastByGuard; public float GuardShare; public string Killer; }
        public static readonly Dictionary<int, TestDeath> TestDeaths = new Dictionary<int, TestDeath>();   // the test's deaths, by slot
        public static readonly Dictionary<Character, int> TestWatch = new Dictionary<Character, int>();    // test body to slot
        public static readonly Dictionary<Character, CampGuard> TestSolo = new Dictionary<Character, CampGuard>();   // a test body reserved for one guard

        // The camp's living guards.
        private static IEnumerable<CampGuard> GuardsAt(Post post)
        {
            foreach (var slot in post.Slots)
            {
                if (slot.Zdo.IsNone()) continue;
                var go = ZNetScene.instance.FindInstance(slot.Zdo);
                var body = go != null ? go.GetComponent<Character>() : null;
                var guard = CampGuard.Of(body);
                if (guard != null && !body.IsDead()) yield return guard;
            }
        }

        private static readonly List<Character> ScanList = new List<Character>();
        private static readonly Dictionary<Character, float> InsideSince = new Dictionary<Character, float>();
        private static readonly Dictionary<Character, float> GuardDamageSeen = new Dictionary<Character, float>();
        private static Post ActivePostAt(Vector3 at)
        {
            Post found = null;
            float best = float.MaxValue;
            foreach (var post in ActivePosts)
            {
                float d = Utils.DistanceXZ(at, post.Camp.Position);
                // Within the larger of the area and 10 m past the palisade; where camps overlap
                // the nearest centre wins.
                if (d < Mathf.Max(post.Area, post.Edge + 10f) && d < best) { found = post; best = d; }
            }
            return found;
        }

        // The awake camp a body is in, by id; null outside every awake camp.
        public static string CampOf(Character c) => c == null ? null : ActivePostAt(c.transform.position)?.Camp.Id;

        // Every creature near an awake camp: hostile players and creatures draw guards, bosses and creatures the guards
        // cannot handle are banished after a while.
        private static void Scan()
        {
            ScanList.Clear();
            // Copied, so banishing during the pass cannot change the list being walked.
            ScanList.AddRange(Character.GetAllCharacters());
            float now = Time.time;

            foreach (var c in ScanList)
            {
                if (c == null || c.IsDead() || CampGuard.IsGuard(c)) continue;
                var at = c.transform.position;
                // Bodies above 1000 m are never scanned.
                if (at.y > KillCreditHeight) continue;
                var camp = ActivePostAt(at);
                // Outside every awake camp its clock is dropped and starts over on return.
                if (camp == null) { InsideSince.Remove(c); continue; }
                float distance = Utils.DistanceXZ(at, camp.Camp.Position);

                if (c is Player pl)
                {
                    // A cap of 9 is above any camp's guard count (at most 7), so every free guard
                    // goes.
                    if (IsHostilePlayer(pl, camp.Camp.Id, distance, camp.Edge, 5f)) SendGuards(camp, c, 9);
                    continue;
                }
                bool boss = IsBossLike(c);
                // A boss is timed anywhere inside the ward; any other creature only while hostile
                // and within 5 m past the palisade.
                if (distance >= camp.Ward || (!boss && (distance >= camp.Edge + 5f || !IsHostileCreature(c))))
                { InsideSince.Remove(c); GuardDamageSeen.Remove(c); }
                else
                {
                    if (!InsideSince.TryGetValue(c, out float firstSeen)) InsideSince[c] = firstSeen = now;
                    float damage = GuardDamageOf(c);        // the guards' blows on it so far: fresh ones restart its clock
                    // Only new guard damage restarts the clock, so a creature goes after 45 s in
                    // which the guards land nothing more on it, not 45 s after it came in.
                    if (!boss && damage > (GuardDamageSeen.TryGetValue(c, out float seen) ? seen : 0f))
                    { GuardDamageSeen[c] = damage; InsideSince[c] = firstSeen = now; }
                    // A boss without an event tag; event bosses and their adds wait only 2 s.
                    bool dormant = boss && c.IsBoss() && WorldEvents.WorldEventPatches.TagOf(c).Length == 0; // a boss of its own, not an event's
                    if (dormant)
                    {
                        float idle = Progression.DamageLedger.SecondsSincePlayerHit(c);
                        // The clock is pulled forward to the last player hit: a boss seen 100 s
                        // ago and struck 20 s ago counts from 20 s, so with the default 5 minutes
                        // it goes 300 s after the last player blow.
                        if (idle < now - firstSeen) { InsideSince[c] = firstSeen = now - idle; }     // the clock may only run while no player touches it
                    }
                    // Default waits: 300 s for a boss of its own, 2 s for an event's boss or add,
                    // 45 s for the rest.
                    float patience = dormant ? StrayBossSeconds : boss ? BossGrace : FallbackSeconds;
                    // A banished creature draws no guards this pass.
                    if (now - firstSeen > patience) { Fallback(camp, c, boss ? "boss in camp" : "the guards could not handle it"); continue; }
                }
                // Two guards, or three for level 3 and above.
                if (!boss && distance < camp.Edge + 5f && IsHostileCreature(c))
                    SendGuards(camp, c, c.GetLevel() >= 3 ? 3 : 2);
            }

            // Unity's == treats destroyed objects as null, so dead and destroyed bodies both go;
            // pruned only past 200 entries.
            if (InsideSince.Count > 200) foreach (var k in InsideSince.Keys.Where(k => k == null || k.IsDead()).ToList()) InsideSince.Remove(k);
            if (GuardDamageSeen.Count > 200) foreach (var k in GuardDamageSeen.Keys.Where(k => k == null || k.IsDead()).ToList()) GuardDamageSeen.Remove(k);
        }

        private static float GuardDamageOf(Character c)   // the guards' damage, kept on its ZDO
        {
            var view = c.GetComponent<ZNetView>();
            // Kept on the ZDO, so the total stays with the body whichever peer owns it.
            return view != null && view.IsValid() ? view.GetZDO().GetFloat(KeyDamage, 0f) : 0f;
        }

        // The nearest free guards of a post, up to max on the target.
        private static void SendGuards(Post post, Character target, int max)
        {
            // Guards already on the target count towards max: with max 3 and one engaged, at most
            // two more are sent.
            int engaged = 0;
            var idle = new List<CampGuard>();
            foreach (var g in GuardsAt(post))
            {
                if (g.Ai == null) continue;
                var current = CampGuard.AiTarget(g.Ai);
                if (current == target) { engaged++; continue; }
                if (g.Ignore == target && Time.time < g.IgnoreUntil) continue;   // gave up on this target: not back on it yet

                if (TestReservedForOther(target, g)) continue;   // a test body has another guard alone

                // Busy with a live foe: kept on it, unless the new target is a player and the current one is not.
                if (current != null && !current.IsDead() && BaseAI.IsEnemy(g.Body, current) && !(target is Player && !(current is Player))) continue;
                idle.Add(g);
            }
            // Nearest first.
            foreach (var g in idle.OrderBy(g => Vector3.Distance(g.transform.position, target.transform.position)))
            {
                if (engaged >= max) break;
                CampGuard.AiTarget(g.Ai) = target;
                g.Ai.Alert();
                engaged++;
            }
        }

        // A boss that wanders in is banished (the guards cannot take one); a creature the guards cannot handle after a
        // good while is banished too.
        private static void Fallback(Post post, Character c, string why)
        {
            // The clock is dropped first, even when the body cannot be banished below.
            InsideSince.Remove(c);
            var view = c.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            // Ownership is taken before the banish.
            if (!view.IsOwner()) view.ClaimOwnership();
            post.Banished++;
            Note($"{post.Camp.Name}: banished {c.m_name} ({why})");
            Camps.Banish(c, post.Camp, why);
        }

        // An untamed boss, or a world event's boss or one of its adds.
        private static bool IsBossLike(Character c) =>
            c.IsBoss() ? !c.IsTamed()
            : WorldEvents.WorldEventPatches.TagOf(c).StartsWith("boss|", StringComparison.Ordinal)
              || WorldEvents.WorldEventPatches.TagOf(c).StartsWith("add|", StringComparison.Ordinal);

        // A foe the guards go for on sight: not summoned and not a world event's creature.
        public static bool IsHostileCreature(Character c)
        {
            if (!IsFoeKind(c)) return false;
            if (MobLevels.IsSummoned(c)) return false;
            return !WorldEvents.WorldEventPatches.IsEventCreature(c);
        }

        // A living monster: not a player, tame, boss or guard, with a monster's brain, and not of the players' or the Dvergr's side.
        private static bool IsFoeKind(Character c)
        {
            if (c == null || c is Player || c.IsDead() || c.IsTamed() || c.IsBoss() || CampGuard.IsGuard(c)) return false;
            if (!(c.GetBaseAI() is MonsterAI)) return false;                                 // a creature, not an NPC's or a tame's brain
            // Creatures of the players' or the Dverger faction are never foes.
            return c.m_faction != Character.Faction.Players && c.m_faction != Character.Faction.Dverger;
        }

        // Struck a guard lately.
        public static bool IsProvoked(Character c)
            => c != null && Provoked.TryGetValue(c, out float at) && Time.time - at < ProvokedSeconds;

        // A creature that struck a guard and is its target stays its foe for a while.
        private static bool HoldsAttacker(CampGuard g, Character c)
            => g.Ai != null && CampGuard.AiTarget(g.Ai) == c
               && Provoked.TryGetValue(c, out float at) && Time.time - at < ProvokedHoldSeconds
               && IsFoeKind(c) && !IsBossLike(c);

        // Provoked or inside the camp.
        private static bool IsAttackerCreature(Character c, float distanceFromCentre, float edge)
            => IsFoeKind(c) && !IsBossLike(c) && (IsProvoked(c) || distanceFromCentre < edge);

        // A player the camp's guards go for: one who attacked them lately, with PVP on, within the edge and a margin;
        // or one in a duel inside the camp.
        private static bool IsHostilePlayer(Player p, string camp, float distance, float edge, float beyond)
        {
            // Only the server judges; clients never send guards at players.
            if (!IsServer || p == null || p.IsDead()) return false;
            // Hostile only to the camp last struck, unexpired, with PVP on, within the palisade
            // plus the margin (5 m in Scan, 10 m elsewhere).
            if (distance < edge + beyond && Hostile.TryGetValue(p.GetZDOID(), out var banned)
                && banned.Camp == camp && Time.time < banned.Until && p.IsPVPEnabled())
                return true;
            // A duel counts only inside the palisade, with no margin.
            return distance < edge && InDuel(p);   // a duel on the camp's ground
        }

        private static bool InDuel(Player p)
        {
            // A failing duel check counts as no duel.
            try { return DuelCheck != null && DuelCheck(p.GetPlayerName()); }
            catch { return false; }
        }
        // Set by the duel code; no duels without it.
        public static Func<string, bool> DuelCheck = name => false;

        // A player's blows at this guard land empty: no PVP and no duel.
        public static bool GuardSafeFromPlayer(Player p, Character guard)
            => p != null && CampGuard.Of(guard) != null && !p.IsPVPEnabled() && !InDuel(p);

        // This guard fights the player.
        public static bool GuardTargetsPlayer(Player p, Character guard)
        {
            var g = CampGuard.Of(guard);
            return p != null && g != null && GuardFights(g, p);
        }

        // How far the guard at this ZDO sees: its AI's view range, 0 when it is not loaded.
        public static float Witness(ZDO zdo)
        {
            var go = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            var ai = go != null ? go.GetComponent<BaseAI>() : null;
            return ai != null ? ai.m_viewRange : 0f;
        }

        // Whether any camp's guards would go for this character.
        public static bool IsGuardTarget(Character c)
        {
            if (c == null || c.IsDead()) return false;
            var at = c.transform.position;
            foreach (var camp in Camps.All)
            {
                var e = EdgeOf(camp);
                float d = Utils.DistanceXZ(at, camp.Position);
                // Judged for every camp, awake or not, within 10 m past its palisade.
                if (d > e + 10f) continue;
                if (c is Player p)
                { if (!IsHostilePlayer(p, camp.Id, d, e, 10f)) continue; }
                else if (!IsHostileCreature(c)) continue;
                return true;
            }
            return false;
        }

        // Whom a guard fights: hostile players, and hostile or attacking creatures near its camp.
        private static bool GuardFights(CampGuard g, Character other)
        {
            if (!g.Place()) return false;   // not placed yet: fights nothing
            float d = Utils.DistanceXZ(other.transform.position, g.Center);
            if (other is Player p)
                return IsHostilePlayer(p, g.Camp, d, g.Edge, 10f);
            return d < g.Edge + 10f && (IsHostileCreature(other)
                || IsAttackerCreature(other, d, g.Edge)
                || HoldsAttacker(g, other));
        }

        // Guards decide whom they fight; they never fight each other, and a world event's creatures leave them alone
        // unless they attack.
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
        [HarmonyPostfix]
        private static void BaseAI_IsEnemy(Character a, Character b, ref bool __result)
        {
            // Nothing to decide without guards or with a null side.
            if (CampGuard.Count == 0 || a == null || b == null) return;
            var ga = CampGuard.Of(a);
            var gb = CampGuard.Of(b);
            if (ga == null && gb == null) return;
            if (ga != null && gb != null) { __result = false; return; }  // two of ours: never at each other's throats
            var g = ga ?? gb;
            var other = ga != null ? b : a;
            // When the guard is the one judging, or the other is a player, GuardFights alone
            // decides; a creature judging a guard keeps the game's answer, save the event rule
            // below.
            if (other is Player || ga != null) { __result = GuardFights(g, other); return; }
            // An event creature leaves a guard alone unless provoked or inside the palisade.
            if (__result && WorldEvents.WorldEventPatches.IsEventCreature(other)
                && !IsAttackerCreature(other, Utils.DistanceXZ(other.transform.position, g.Center), g.Edge))
                __result = false;
        }

        // Blows at a guard: from a player without PVP or a duel, from another guard or a tame, they land empty; from a
        // player with PVP the guards turn on them; from a creature the guards answer. Blows of a guard at anything else
        // are measured after they land.
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Character_RPC_Damage(Character __instance, HitData hit, out float __state)
        {
            __state = -1f;   // nothing to measure after the blow
            // Blows on players are left to the game untouched.
            if (hit == null || CampGuard.Count == 0 || __instance is Player) return true;
            var view = __instance.GetComponent<ZNetView>();
            // Only the body's owner handles the blow.
            if (view == null || !view.IsValid() || !view.IsOwner()) return true;
            var attacker = hit.GetAttacker();
            var guard = CampGuard.Of(__instance);
            if (guard == null)
            {
                // Health before the blow, for the postfix.
                if (CampGuard.IsGuard(attacker)) __state = __instance.GetHealth();   // a guard's blow: measure what it takes off
                return true;
            }
            // Blows with no attacker reach the guard as usual.
            if (attacker == null) return true;

            if (attacker is Player pl)
            {
                // The blow is emptied and the game's handling skipped.
                if (!pl.IsPVPEnabled() && !InDuel(pl)) return Drop(hit);
                MarkHostile(pl, guard);
                guard.LastHurt = Time.time;
                return true;
            }
            if (CampGuard.IsGuard(attacker) || attacker.IsTamed()) return Drop(hit);   // one of us / someone's tame
            guard.LastHurt = Time.time;
            // A boss-like creature's blow lands but draws no retaliation.
            if (IsFoeKind(attacker) && !IsBossLike(attacker)) Retaliate(guard, attacker);
            return true;
        }

        // Struck by a creature: it is marked provoked, the guard goes for it and the guards nearby join.
        private static void Retaliate(CampGuard guard, Character attacker)
        {
            // Noted only when the attacker was not already provoked within 10 s.
            if (!IsProvoked(attacker))                        // the first strike only
                Note($"{Camps.Get(guard.Camp)?.Name ?? guard.Camp}: a guard was hit by {attacker.m_name}: it and the guards nearby answer");
            Provoked[attacker] = Time.time;
            // Pruned of dead or destroyed entries only past 200.
            if (Provoked.Count > 200) foreach (var k in Provoked.Keys.Where(k => k == null || k.IsDead()).ToList()) Provoked.Remove(k);
            if (guard.Ai == null) return;
            var current = CampGuard.AiTarget(guard.Ai);
            // A guard on a player stays on the player; a test body reserved for another guard is
            // not taken.
            if (current != attacker && !(current is Player) && !TestReservedForOther(attacker, guard))
            { guard.Ignore = null; CampGuard.AiTarget(guard.Ai) = attacker; guard.Ai.Alert(); }
            // Up to three guards in all, this one among them.
            if (Posts.TryGetValue(guard.Camp, out var post)) SendGuards(post, attacker, 3);
        }

        private static bool Drop(HitData hit)
        {
            // Attacker and damage cleared; returning false skips the game's RPC_Damage.
            hit.m_attacker = ZDOID.None;
            hit.m_damage = default(HitData.DamageTypes);
            return false;
        }

        // The health a guard's blow took off, added to the total the guards did to this body, kept on its ZDO.
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        [HarmonyPostfix]
        private static void Character_RPC_Damage_Post(Character __instance, float __state)
        {
            if (__state < 0f) return;                  // not a guard's blow
            // Health lost to the blow: 100 before and 70 after counts 30; healing counts 0.
            float dent = Mathf.Max(0f, __state - __instance.GetHealth());
            var view = __instance.GetComponent<ZNetView>();
            if (dent <= 0f || view == null || !view.IsValid()) return;       // a miss: nothing counted
            var z = view.GetZDO();
            z.Set(KeyDamage, z.GetFloat(KeyDamage, 0f) + dent);
        }

        // A player struck a guard: the camp's guards turn on them for a while.
        private static void MarkHostile(Player p, CampGuard guard)
        {
            var id = p.GetZDOID();
            // Fresh when the player had no entry, was hostile to another camp or had expired.
            bool fresh = !Hostile.TryGetValue(id, out var banned) || banned.Camp != guard.Camp || Time.time > banned.Until;
            // One entry per player: striking another camp's guard moves the hostility there.
            if (banned == null) Hostile[id] = banned = new Hostility();
            banned.Camp = guard.Camp;
            banned.Name = p.GetPlayerName();
            // Every blow extends it to 60 s from now.
            banned.Until = Time.time + HostileSeconds;
            // Repeat blows within the window only extend it, with no note, message or new send.
            if (!fresh) return;
            string camp = Camps.Get(guard.Camp)?.Name ?? Progression.Reputation.Get(guard.Camp)?.Name ?? "the camp";
            Note($"{banned.Name} attacked a guard of {camp}");
            Social.ServerPlayers.Send(banned.Name, "ValheimMMO_RepMsg", $"You attacked a guard of {camp}. The guards turn on you!");
            if (Posts.TryGetValue(guard.Camp, out var post)) SendGuards(post, p, 9);
        }

        // A guard's death is counted and gives no rewards. A creature the guards killed, or did most of the damage to,
        // is claimed for them and gives no rewards either.
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Character_OnDeath(Character __instance, HitData ___m_lastHit)
        {
            // Kills stay counted with no guards loaded, so long as the body carries guard damage;
            // player deaths are never handled.
            if ((CampGuard.Count == 0 && !HasGuardDamage(__instance)) || __instance is Player) return;
            var view = __instance.GetComponent<ZNetView>();
            // Only the owner decides.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var guard = CampGuard.Of(__instance);
            if (guard != null)
            { OnGuardDied(guard, ___m_lastHit); NoReward(__instance, ___m_lastHit); return; }
            bool byGuard = ___m_lastHit != null && CampGuard.IsGuard(___m_lastHit.GetAttacker());
            // Share of max health done by guards: 60 on a 100-health body is 0.6, claimed at 0.5;
            // max health under 1 is taken as 1.
            float share = view.GetZDO().GetFloat(KeyDamage, 0f) / Mathf.Max(1f, __instance.GetMaxHealth());
            // A last blow by a guard claims it whatever the share.
            bool claimed = byGuard || share >= ClaimShare;
            if (TestWatch.TryGetValue(__instance, out int slot))   // a test body: recorded for the test
                TestDeaths[slot] = new TestDeath { Claimed = claimed, LastByGuard = byGuard, GuardShare = share, Killer = Killer(___m_lastHit) };
            if (TestSolo.Count > 0) TestSolo.Remove(__instance);
            if (!claimed) return;                        // someone else did most of it
            view.GetZDO().Set(KeyClaimed, true);
            NoReward(__instance, ___m_lastHit);
            Claimed++;
            // Credited to the nearest camp within 200 m, which need not be the camp whose guards
            // struck.
            var camp = Camps.NearestCamp(__instance.transform.position, 200f);
            if (camp != null && Posts.TryGetValue(camp.Id, out var post)) post.Kills++;
            Note($"guards killed {__instance.m_name}{(byGuard ? "" : $" (last hit by another, guards did {share:P0})")}: no rewards");
        }

        private static bool HasGuardDamage(Character c)
        {
            var view = c.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO().GetFloat(KeyDamage, 0f) > 0f;
        }

        private static string Killer(HitData hit)
        {
            var a = hit?.GetAttacker();
            return a == null ? "none" : CampGuard.IsGuard(a) ? "guard" : a is Player p ? p.GetPlayerName() : Utils.GetPrefabName(a.gameObject);
        }

        private static void NoReward(Character c, HitData lastHit)
        {
            if (lastHit != null) lastHit.m_attacker = ZDOID.None;        // no level gain on death
            var drop = c.GetComponent<CharacterDrop>();
            // Drop list emptied and drops disabled.
            if (drop != null) { drop.m_drops = new List<CharacterDrop.Drop>(); drop.SetDropsEnabled(false); }
        }

        // The guards claimed this kill.
        public static bool IsClaimed(Character c)
        {
            var view = c != null ? c.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() && view.GetZDO().GetBool(KeyClaimed, false);
        }

        // A slain guard: counted, and a player who killed it loses reputation with the camp.
        private static void OnGuardDied(CampGuard guard, HitData hit)
        {
            if (Posts.TryGetValue(guard.Camp, out var post)) post.Deaths++;
            var player = hit?.GetAttacker() as Player;
            if (player == null)
            {
                Note($"a guard of {guard.Camp} fell ({Killer(hit)})");
                return;
            }
            // The name the server knows for the killer's user id, else the character name.
            string name = Social.ServerPlayers.NameOf(hit.m_attacker.UserID);
            if (string.IsNullOrEmpty(name)) name = player.GetPlayerName();
            // A negative setting counts as 0.
            int loss = Progression.Reputation.Scaled(Mathf.Max(0, RepLoss?.Value ?? 500));
            string camp = Progression.Reputation.Get(guard.Camp)?.Name ?? guard.Camp;
            GuardKills++;
            // Without a running reputation server no loss is applied and the message leaves out
            // the number.
            int change = loss > 0 && ValheimMMO.Server.ReputationServer.Active
                ? ValheimMMO.Server.ReputationServer.Add(name, guard.Camp, -loss, "killed a camp guard", true, true)
                : 0;
            Note($"{name} killed a guard of {camp}: {change} reputation");
            Social.ServerPlayers.Send(name, "ValheimMMO_RepMsg",
                $"You killed a guard of {camp}. {camp} will not forget it{(change != 0 ? $" ({change} reputation)" : "")}.");
        }

        // A test body reserved for another guard.
        public static bool TestReservedForOther(Character c, CampGuard g)
            => TestSolo.Count > 0 && c != null && TestSolo.TryGetValue(c, out var reserved) && reserved != null && reserved != g;

        // Every empty slot respawns at the next pass, which comes at once.
        public static void TestRespawnNow()
        {
            foreach (var post in Posts.Values)
                foreach (var slot in post.Slots)
                    if (slot.Zdo.IsNone()) slot.DeadSince = -10000f;
            // A zero _next makes the next tick run at once.
            _next = 0f;
        }

        // The living guard of a camp's slot, and the slot's post.
        public static CampGuard TestGuard(string camp, int slot, out Vector3 post)
        {
            post = Vector3.zero;
            if (!Posts.TryGetValue(camp, out var found) || slot < 0 || slot >= found.Slots.Count) return null;
            var s = found.Slots[slot];
            // The post is set even when no living guard is returned.
            post = s.Post;
            if (s.Zdo.IsNone() || ZNetScene.instance == null) return null;
            var go = ZNetScene.instance.FindInstance(s.Zdo);
            var guard = CampGuard.Of(go != null ? go.GetComponent<Character>() : null);
            if (guard == null || guard.Body.IsDead()) return null;
            return guard;
        }

        public static List<Character> GuardsOfCamp(string camp)
        {
            if (!Posts.TryGetValue(camp, out var post)) return new List<Character>();
            return GuardsAt(post).Select<CampGuard, Character>(g => g.Body).ToList();
        }

        public static bool IsHostileTo(ZDOID player, string camp)
            => Hostile.TryGetValue(player, out var h) && h.Camp == camp && Time.time < h.Until;

        // The state of the guards, for the status command: settings, counts, hostile players, every camp and its slots,
        // and the last lines of the log.
        public static object Report(Vector3? from)
        {
            return new
            {
                guardsOn = GuardsOn,
                enabled = Enabled?.Value ?? true,
                perCamp = PerCamp?.Value ?? 3,
                respawnMinutes = RespawnMinutes?.Value ?? 3f,
                repLoss = Progression.Reputation.Scaled(RepLoss?.Value ?? 500),
                prefabs = CampGuardPrefabs.Registered.ToArray(),
                problems = CampGuardPrefabs.Problems.ToArray(),
                spawned = Spawned,
                claimed = Claimed,
                guardKills = GuardKills,
                heldZones = HeldZones.Count,
                guards = CampGuard.Count,
                hostile = Hostile.Values.Select(h => new
                {
                    name = h.Name,
                    camp = h.Camp,
                    seconds = Mathf.Max(0f, Mathf.Round(h.Until - Time.time))
                }).ToArray(),
                inside = InsideSince.Count,
                camps = Camps.All.Select(c =>
                {
                    Posts.TryGetValue(c.Id, out var post);
                    return new
                    {
                        id = c.Id,
                        name = c.Name,
                        x = Mathf.Round(c.Position.x),
                        z = Mathf.Round(c.Position.z),
                        area = Mathf.Round(AreaOf(c)),
                        ward = Camps.WardRadiusOf(c),
                        distance = from.HasValue ? Mathf.Round(Utils.DistanceXZ(from.Value, c.Position)) : -1f,
                        active = post != null && post.Active,
                        kills = post != null ? post.Kills : 0,
                        banished = post != null ? post.Banished : 0,
                        deaths = post != null ? post.Deaths : 0,
                        slots = post == null ? new object[0] : post.Slots.Select<Slot, object>(s =>
                        {
                            var go = s.Zdo.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(s.Zdo);
                            var body = go != null ? go.GetComponent<Character>() : null;
                            var guard = CampGuard.Of(body);
                            var target = guard?.Ai != null ? CampGuard.AiTarget(guard.Ai) : null;
                            // For a despawned slot (DeadSince -10000) respawnIn rounds to 0.
                            float respawn = Mathf.Max(0.1f, RespawnMinutes?.Value ?? 3f) * 60f;
                            string targetName = target == null ? null
                                : target is Player tp ? tp.GetPlayerName() : Utils.GetPrefabName(target.gameObject);
                            return new
                            {
                                alive = body != null && !body.IsDead(),
                                zdo = s.Zdo.ToString(),
                                health = body != null ? Mathf.Round(body.GetHealth()) : 0f,
                                maxHealth = body != null ? Mathf.Round(body.GetMaxHealth()) : 0f,
                                level = body != null ? MobLevels.EffectiveLevel(body) : 0,
                                offPost = body != null ? Mathf.Round(Utils.DistanceXZ(body.transform.position, s.Post) * 10f) / 10f : -1f,
                                postX = s.Post.x,
                                postZ = s.Post.z,
                                state = guard != null ? guard.State.ToString() : null,
                                facingError = guard != null ? Mathf.Round(GuardAI.FacingError(guard)) : -1f,
                                fromCenter = body != null ? Mathf.Round(Utils.DistanceXZ(body.transform.position, c.Position) * 10f) / 10f : -1f,
                                targetDistance = target != null && body != null
                                    ? Mathf.Round(Vector3.Distance(target.transform.position, body.transform.position) * 10f) / 10f : -1f,
                                dropReason = guard?.DropReason,
                                engagements = guard != null ? guard.Engagements : 0,
                                swings = guard != null ? guard.Swings : 0,
                                leashes = guard != null ? guard.Leashes : 0,
                                target = targetName,
                                weapon = guard?.Look?.Weapon,
                                shield = guard?.Look?.Shield,
                                helmet = guard?.Look?.Helmet,
                                chest = guard?.Look?.Chest,
                                respawnIn = body == null ? Mathf.Max(0f, Mathf.Round(respawn - (Time.time - s.DeadSince))) : 0f
                            };
                        }).ToArray()
                    };
                }).ToArray(),
                log = Log.Skip(Math.Max(0, Log.Count - 30)).ToArray()
            };
        }
    }
}
