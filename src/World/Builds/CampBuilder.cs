/*
 * Turns camp ids into expanded town builds and keeps them in step with the world from static,
 * per-camp State. Get resolves a camp's plan through PlanName and Plan, expands it once with
 * TownBuilder and caches the result in States. On a client, Tick levels terrain, queues the
 * visible pieces of nearby camps through Sync and spawns them in Drain, re-snaps grounded pieces
 * in Settle and limits lights in LightLod. On the server, ServerTick uses ready peers' positions
 * only for terrain and vegetation clearing. The same State data also answers NPC spot lookups,
 * builds stand-alone previews and feeds the Describe probe, while Reset and Forget tear it down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using ValheimMMO.Events;
using ValheimMMO.Humans;
using ValheimMMO.Npcs.VanillaTraders;
using ValheimMMO.Progression;
using ValheimMMO.Quests;

namespace ValheimMMO.World.Builds
{
    // Client/server mirror of the town plans.
    //
    // Every peer expands the same plan file for a camp and spawns a piece locally only while its keys are on,
    // so lighting a key or flipping an event flag changes the town without any message. Terrain is levelled
    // within TerrainRange, pieces are spawned within SpawnRange and dropped beyond DespawnRange, and the spawn
    // queue is drained under a per-frame budget so a whole town does not stall a single frame.
    public static class CampBuilder
    {
        /// <summary>
        /// Spawn and despawn ranges are measured on the XZ plane from the camp position;
        /// DespawnRange is kept above SpawnRange so a camp between the two keeps its current state.
        /// </summary>
        public const float TerrainRange = 600f;
        public const float SpawnRange = 260f;
        public const float DespawnRange = 380f;
        public const float ClearRange = 200f;
        public const float BanditTerrainRange = 300f;
        public const float BanditClearRange = 192f;
        /// <summary>
        /// Drain always spawns at least four pieces per call; this budget only bounds how many more
        /// it may spawn in the same frame.
        /// </summary>
        private const double FrameBudgetMs = 3d;

        private static GameObject _terrainRoot;
        /// <summary>
        /// Next time the client scans camps, every half second; _nextServer is the server's
        /// equivalent at one-second intervals.
        /// </summary>
        private static float _next;
        private static float _nextServer;

        /// <summary>
        /// Keyed by camp id. An entry is created on the first Get, even when the plan is missing or
        /// expansion fails, and stays until Reset or Forget removes it.
        /// </summary>
        private static readonly Dictionary<string, State> States = new Dictionary<string, State>();
        /// <summary>
        /// Keyed by plan name; the capital adds "|ring" while the ring is enabled, so the plan with
        /// and without the ring is cached separately.
        /// </summary>
        private static readonly Dictionary<string, TownPlan> Plans = new Dictionary<string, TownPlan>();
        /// <summary>
        /// Kept sorted by distance, farthest first, so Drain can take the nearest piece cheaply
        /// from the end of the list.
        /// </summary>
        private static readonly List<Queued> Queue = new List<Queued>();

        // Camp id to the boss key handed to the town expansion.
        private static readonly Dictionary<string, string> BossKeys = new Dictionary<string, string>
        {
            { "forest", "defeated_gdking" }, { "swamp", "defeated_bonemass" }, { "mountain", "defeated_dragon" },
            { "plains", "defeated_goblinking" }, { "mistlands", "defeated_queen" },
            { "ashlands", "defeated_fader" }, { "deepnorth", "defeated_fader" }
        };

        // Which plan file each procedural camp resolved to (its own outpost file or the shared one).
        private static readonly Dictionary<string, string> PlanNames = new Dictionary<string, string>();

        /// <summary>
        /// Town camps only: states of bandit sites and vanilla trader sites are filtered out here
        /// but still appear in AllSites.
        /// </summary>
        public static IEnumerable<State> All
        {
            get { return States.Values.Where(st => !IsBandit(st.Camp.Id) && !IsTraderCamp(st.Camp.Id)); }
        }

        public static IEnumerable<State> AllSites
        {
            get { return States.Values; }
        }

        /// <summary>
        /// A null id is never a bandit camp.
        /// </summary>
        public static bool IsBandit(string campId)
        {
            return campId != null && campId.StartsWith("bandit/");
        }

        public static bool IsTraderCamp(string campId)
        {
            return VanillaTraderSites.IsSite(campId);
        }

        /// <summary>
        /// Resolution order matters: bandit and trader ids are delegated before the fixed town
        /// names, and any other id uses its own outpost file when one exists. For example, "swamp"
        /// resolves to "outpost_swamp" if BuildFiles can read that text, and otherwise to
        /// "outpost".
        /// </summary>
        public static string PlanName(string campId)
        {
            if (IsBandit(campId)) return BanditCamps.SiteLayout(campId);
            if (IsTraderCamp(campId)) return VanillaTraderSites.PlanName(campId);
            if (campId == "starter") return "town_meadows";
            if (campId == "capital") return "town_capital";

            // A null id is answered before the cache lookup, because a Dictionary rejects null
            // keys.
            if (campId == null) return "outpost";
            string name;
            // The file check runs once per id; the answer is cached in PlanNames until a full
            // Reset clears it.
            if (!PlanNames.TryGetValue(campId, out name))
                PlanNames[campId] = name = BuildFiles.ReadText("outpost_" + campId) != null
                    ? "outpost_" + campId : "outpost";
            return name;
        }

        // A bandit camp's theme carries its band (bandit:<band>).
        public static string ThemeName(string campId)
        {
            if (IsBandit(campId)) return "bandit:" + BanditCamps.SiteBand(campId);
            if (IsTraderCamp(campId)) return VanillaTraderSites.ThemeName(campId);
            if (campId == "starter") return "meadows";
            // Any other camp uses its id as the theme name, so a null id gives a null theme.
            return campId == "capital" ? "capital" : campId;
        }

        public static bool HasPlan(string campId)
        {
            return Plan(campId) != null;
        }

        public static TownPlan Plan(string campId)
        {
            // Bandit and trader plans come from their own modules and bypass the Plans cache here.
            if (IsBandit(campId)) return BanditCamps.SitePlan(campId);
            if (IsTraderCamp(campId)) return VanillaTraderSites.Plan(campId);
            string name = PlanName(campId);
            string key = campId == "capital" && CapitalExpansion.RingEnabled ? name + "|ring" : name;
            TownPlan plan;
            // A null load result is cached as well, so a missing plan file is not read again until
            // Plans is cleared.
            if (!Plans.TryGetValue(key, out plan))
            {
                plan = BuildFiles.Load<TownPlan>(name);
                // The ring is merged into the freshly loaded plan before it is cached, which is
                // why the cache key includes "|ring".
                if (campId == "capital") CapitalExpansion.MergeRing(plan);
                Plans[key] = plan;
            }

            return plan;
        }

        public static void Reset(bool keepPlans = false)
        {
            foreach (State st in States.Values)
            {
                // Destroying Root also removes every spawned piece under it; the terrain objects
                // are separate and must be destroyed one by one.
                if (st.Root != null) UnityEngine.Object.Destroy(st.Root);
                if (st.Terrain != null)
                {
                    foreach (GameObject go in st.Terrain)
                        if (go != null) UnityEngine.Object.Destroy(go);
                }

                // Terrain shaping is switched off only for camps that actually created terrain,
                // matching the Activate(true) in EnsureTerrain.
                if (st.Terrain != null) TerrainShaper.Activate(st.Build?.Shaper, false);
            }

            States.Clear();
            Queue.Clear();
            // Loaded plans can be kept across a reset, so a resync does not reread the plan files.
            if (!keepPlans)
            {
                Plans.Clear();
                PlanNames.Clear();
                Blueprints.ClearCache();
                BanditLayouts.Reset();
                VanillaTraderSites.ResetPlans();
            }

            // These caches are cleared on every reset, including a reset that keeps the plans.
            PieceShape.ClearCache();
            VegetationClearing.Reset();
        }

        public static State Get(Camps.Camp camp)
        {
            if (camp == null) return null;
            State st;
            if (States.TryGetValue(camp.Id, out st)) return st;

            // The state is registered before expansion, so a camp whose plan is missing or fails
            // to expand is not retried on later ticks; only Forget or Reset allows another try.
            st = new State { Camp = camp };
            States[camp.Id] = st;
            TownPlan plan = Plan(camp.Id);
            if (plan == null)
            {
                st.Error = "no plan";
                return st;
            }

            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                string boss;
                // Camps missing from BossKeys pass null as the boss key.
                st.Build = TownBuilder.Expand(plan, camp.Id, camp.Position, ThemeName(camp.Id),
                    BossKeys.TryGetValue(camp.Id, out boss) ? boss : null);
                // Event set pieces are added to the towns only.
                if (!IsBandit(camp.Id) && !IsTraderCamp(camp.Id)) EventDecorations.AddTo(st.Build, camp.Id);
                // KeyNames lists every key any piece depends on, without duplicates, including the
                // NotKey keys. For example, pieces with Key "a+b" and NotKey "c" contribute a, b
                // and c. Sync uses this list to detect key changes.
                st.KeyNames = st.Build.Pieces
                    .SelectMany(KeysOf)
                    .Distinct()
                    .ToArray();
                Plugin.Log.LogInfo(string.Format("Builds: {0} = {1} ({2}): {3} pieces, {4} terrain ops, ",
                                       camp.Name, plan.id, st.Build.Theme, st.Build.Pieces.Count,
                                       st.Build.Terrain.Count)
                                   + string.Format("{0} NPC spots in {1} ms",
                                       st.Build.Spots.Count, sw.ElapsedMilliseconds)
                                   + (st.Build.Missing.Count > 0
                                       ? "; missing prefabs: " + string.Join(", ", st.Build.Missing.ToArray())
                                       : ""));
            }
            catch (Exception e)
            {
                // On failure Build stays null, which every tick loop checks before going further;
                // Error keeps a short form for Describe.
                st.Error = e.GetType().Name + ": " + e.Message;
                Plugin.Log.LogError(string.Format("Builds: {0} failed to expand: {1}", camp.Name, e));
            }

            return st;
        }

        // Drops the given camps completely (pieces, terrain, queued spawns and state), so they are expanded
        // afresh on the next tick.
        public static void Forget(IEnumerable<string> campIds)
        {
            // The ids are copied first, so a caller can pass a live collection such as the States
            // keys while entries are being removed.
            foreach (string id in campIds.ToList())
            {
                State st;
                if (!States.TryGetValue(id, out st)) continue;
                if (st.Root != null) UnityEngine.Object.Destroy(st.Root);
                if (st.Terrain != null)
                {
                    foreach (GameObject go in st.Terrain)
                        if (go != null) UnityEngine.Object.Destroy(go);
                    // Terrain shaping is deactivated here only when terrain objects existed, as in
                    // Reset.
                    TerrainShaper.Activate(st.Build?.Shaper, false);
                }

                // Queued entries still point to this state, so they are dropped here; otherwise
                // Drain could spawn pieces of a forgotten camp.
                Queue.RemoveAll(q => q.S == st);
                States.Remove(id);
            }
            // Trader plans are reset after every Forget, even when none of the given ids was a
            // trader site.
            VanillaTraderSites.ResetPlans();
        }

        private static IEnumerable<string> KeysOf(PieceSpec p)
        {
            // A '+' in Key combines keys that must all be on, so each part is reported as a
            // separate key name.
            if (!string.IsNullOrEmpty(p.Key))
                foreach (string k in p.Key.Split('+')) yield return k;
            if (!string.IsNullOrEmpty(p.NotKey)) yield return p.NotKey;
        }

        public static bool Visible(PieceSpec p)
        {
            // Without a ZoneSystem no key can be evaluated, so every piece counts as hidden.
            if (ZoneSystem.instance == null) return false;
            if (!string.IsNullOrEmpty(p.Key))
                foreach (string k in p.Key.Split('+'))
                    if (!HasKey(k)) return false;
            // A piece is visible only when all its '+' keys are on and its NotKey is off. For
            // example, Key "a+b" with NotKey "c" needs a and b on and c off.
            return string.IsNullOrEmpty(p.NotKey) || !HasKey(p.NotKey);
        }

        public static bool HasKeys(string keys)
        {
            foreach (string k in keys.Split('+'))
                if (!HasKey(k)) return false;
            return true;
        }

        public static bool HasKey(string k)
        {
            // The first source that claims the key decides: event keys, then capital project keys,
            // then capital expansion keys, and finally the local progression keys.
            return EventDecorations.IsEventKey(k) ? EventDecorations.On(k)
                 : CapitalProjectClient.IsKey(k) ? CapitalProjectClient.On(k)
                 : CapitalExpansion.IsKey(k) ? CapitalExpansion.On(k)
                 : ProgressionKeys.HasLocal(k);
        }

        public static void Tick()
        {
            // The steps are wrapped separately, so a failure in the camp logic does not stop
            // CampSolids from ticking.
            try { TickClient(); }
            catch (Exception e) { Throttled(e); }
            try { CampSolids.Tick(); } catch (Exception e) { Throttled(e); }
        }

        public static void ServerTick()
        {
            try { TickServer(); }
            catch (Exception e) { Throttled(e); }
            try { CampSolids.Tick(); } catch (Exception e) { Throttled(e); }
        }

        // Runtime failures must not spam the log at 2 Hz.
        private static float _nextError;

        private static void Throttled(Exception e)
        {
            // At most one error is written every ten seconds; other exceptions in that window are
            // dropped without being logged.
            if (Time.time < _nextError) return;
            _nextError = Time.time + 10f;
            Plugin.Log.LogError("Builds: " + e);
        }

        // Records the area of a heightmap whose ground changed, so grounded pieces standing on it re-settle.
        internal static void GroundChanged(Heightmap hm)
        {
            // Only a peer with a local player spawns pieces, so the server and an empty world
            // record nothing.
            if (hm == null || Player.m_localPlayer == null || States.Count == 0) return;

            // Too many pending areas degrade to re-settling every grounded piece.
            if (GroundDirty.Count >= 64) { _allGroundDirty = true; return; }
            // The rectangle covers the whole heightmap plus half a metre on each side. For
            // example, m_width 64 and m_scale 1 give r = 32.5, a 65 m square centred on the
            // heightmap.
            float r = hm.m_width * hm.m_scale * 0.5f + 0.5f;
            Vector3 c = hm.transform.position;
            GroundDirty.Add(new Rect(c.x - r, c.z - r, 2f * r, 2f * r));
        }

        // Grounded pieces still following the ground, with the time their window ends.
        private static readonly Dictionary<PieceSpec, float> Settling = new Dictionary<PieceSpec, float>();
        /// <summary>
        /// Settle iterates over this copy of the Settling keys because it removes entries from
        /// Settling during the loop.
        /// </summary>
        private static readonly List<PieceSpec> SettleScratch = new List<PieceSpec>();
        // Heightmap areas changed since the last settle pass.
        private static readonly List<Rect> GroundDirty = new List<Rect>();
        private static bool _allGroundDirty;
        private static float _nextSettle;

        // Puts every spawned grounded piece inside a changed area back into the settling set.
        private static void MarkResettle()
        {
            // Every grounded, spawned piece of every camp is tested against every pending
            // rectangle, which is why GroundChanged caps the list at 64 entries.
            if (GroundDirty.Count == 0 && !_allGroundDirty) return;
            float hold = Time.time + ResettleFor;
            foreach (State st in States.Values)
                if (st.Root != null && st.Build != null)
                    foreach (PieceSpec p in st.Build.Pieces)
                        if (p.Grounded && p.Go != null)
                        {
                            if (!_allGroundDirty)
                            {
                                Vector2 pt = new Vector2(p.Pos.x, p.Pos.z);
                                bool hit = false;
                                for (int i = 0; i < GroundDirty.Count && !hit; i++) hit = GroundDirty[i].Contains(pt);
                                // Only the XZ position of the piece is tested; a piece outside all
                                // changed rectangles keeps its current window.
                                if (!hit) continue;
                            }

                            float cur;
                            // Extend, never shrink.
                            if (!Settling.TryGetValue(p, out cur) || cur < hold) Settling[p] = hold;
                        }

            // The dirty areas are consumed even when no piece matched them.
            GroundDirty.Clear();
            _allGroundDirty = false;
        }

        private static void Settle()
        {
            // Runs at most every half second, and only while pieces are settling or ground changes
            // are pending.
            if (Time.time < _nextSettle) return;
            if (Settling.Count == 0 && GroundDirty.Count == 0 && !_allGroundDirty) return;
            _nextSettle = Time.time + 0.5f;
            MarkResettle();
            SettleScratch.Clear();
            SettleScratch.AddRange(Settling.Keys);
            foreach (PieceSpec p in SettleScratch)
            {
                // Past the window (or despawned) the piece is final and leaves the set.
                bool last = p.Go == null || Time.time > Settling[p];
                float g;
                // Until the heightmap under a piece is loaded, the piece is not moved and simply
                // waits for its window to end.
                if (p.Go != null && Heightmap.FindHeightmap(p.Pos) != null
                    && ZoneSystem.instance.GetGroundHeight(p.Pos, out g))
                {
                    Vector3 cur = p.Go.transform.position;
                    float y = g + p.Lift;
                    // A piece is moved only when it is more than 2 cm off the ground height plus
                    // its Lift, so small height noise does not move every piece on each pass.
                    if (Mathf.Abs(cur.y - y) > 0.02f)
                        p.Go.transform.position = new Vector3(cur.x, y, cur.z);
                }

                if (last) Settling.Remove(p);
            }
        }

        private static void TickClient()
        {
            if (ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                // When the world goes away, all spawned state is dropped but the loaded plans are
                // kept for the next session.
                if (States.Count > 0 || Queue.Count > 0) Reset(true);
                return;
            }

            // Draining and settling run on every call, while light culling and the camp scan are
            // throttled to half a second each.
            Drain();
            if (Time.time >= _nextLights) { _nextLights = Time.time + 0.5f; LightLod(); }

            if (Time.time < _next) return;
            _next = Time.time + 0.5f;

            Player me = Player.m_localPlayer;
            if (me == null) return;

            Vector3 here = me.transform.position;
            // Clearing needs the local peer to be the server, which on a client means the host.
            bool crew = ZNet.instance != null && ZNet.instance.IsServer();
            foreach (Camps.Camp camp in Camps.All)
            {
                if (!HasPlan(camp.Id)) continue;
                float d = Utils.DistanceXZ(here, camp.Position);
                // Far camps are skipped only while they have no state; once created, a camp keeps
                // being visited so it can despawn when the player moves away.
                if (d > TerrainRange && !States.ContainsKey(camp.Id)) continue;
                // Get expands the camp on its first visit, which is the costly step that its log
                // line times.
                State st = Get(camp);
                if (st.Build == null) continue;
                // Terrain is levelled well before the pieces that stand on it are spawned.
                if (d < TerrainRange) EnsureTerrain(st);
                // Hysteresis between spawn and despawn, so standing at the edge does not churn.
                if (d < SpawnRange)
                {
                    st.Wanted = true;
                    Sync(st, here);
                }
                else if (d > DespawnRange && st.Wanted)
                    Despawn(st);

                // Only the host clears vegetation.
                if (crew && d < ClearRange) Clear(st);
            }

            // The client passes the player as the only viewer, so viewers[0] in the bandit and
            // trader loops is the player.
            TickBandits(new[] { here }, true, crew);
            TickTraderCamps(new[] { here }, true, crew);
        }

        // Bandit camps: terrain within BanditTerrainRange, pieces near a viewer.
        private static void TickBandits(IList<Vector3> viewers, bool client, bool server)
        {
            foreach (Camps.Camp camp in BanditCamps.Sites)
            {
                // The camp's distance is the nearest viewer's XZ distance; on the server that is
                // the nearest ready peer.
                float d = float.MaxValue;
                foreach (Vector3 v in viewers) d = Mathf.Min(d, Utils.DistanceXZ(v, camp.Position));
                if (d > BanditTerrainRange && !States.ContainsKey(camp.Id)) continue;
                State st = Get(camp);
                if (st.Build == null) continue;
                if (d < BanditTerrainRange) EnsureTerrain(st);
                // On the server client is false, so bandit pieces are never spawned there; only
                // terrain and clearing are run.
                if (client)
                {
                    // The zone must be loaded, or the pieces have no ground to sit on yet.
                    if (d < 140f && ZoneSystem.instance.IsZoneLoaded(camp.Position))
                    {
                        st.Wanted = true;
                        // Queue order is measured from the first viewer only.
                        Sync(st, viewers[0]);
                    }
                    else if (d > 190f && st.Wanted)
                        Despawn(st);
                }

                if (server && d < BanditClearRange) Clear(st);
            }
        }

        // Trader camps: full composed plans, same handling as the bandit camps.
        private static void TickTraderCamps(IList<Vector3> viewers, bool client, bool server)
        {
            foreach (Camps.Camp camp in VanillaTraderSites.Camps)
            {
                float d = float.MaxValue;
                foreach (Vector3 v in viewers) d = Mathf.Min(d, Utils.DistanceXZ(v, camp.Position));
                // Trader camps share the bandit terrain range but use their own spawn and despawn
                // distances of 160 m and 210 m, and they clear within the town ClearRange.
                if (d > BanditTerrainRange && !States.ContainsKey(camp.Id)) continue;
                State st = Get(camp);
                if (st.Build == null) continue;
                if (d < BanditTerrainRange) EnsureTerrain(st);
                if (client)
                {
                    if (d < 160f && ZoneSystem.instance.IsZoneLoaded(camp.Position))
                    {
                        st.Wanted = true;
                        Sync(st, viewers[0]);
                    }
                    else if (d > 210f && st.Wanted)
                        Despawn(st);
                }

                if (server && d < ClearRange) Clear(st);
            }
        }

        // The server drives terrain and clearing from its connected peers' positions; it spawns no pieces.
        private static void TickServer()
        {
            if (ZNet.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null
                || WorldGenerator.instance == null) return;
            if (Time.time < _nextServer) return;
            _nextServer = Time.time + 1.0f;

            // Only ready peers count, each at its reference position; with no such peer the server
            // does nothing this tick.
            List<Vector3> peers = ZNet.instance.GetPeers().Where(pr => pr.IsReady())
                .Select(pr => pr.GetRefPos()).ToList();
            if (peers.Count == 0) return;

            foreach (Camps.Camp camp in Camps.All)
            {
                if (!HasPlan(camp.Id)) continue;
                // The nearest peer decides, so one player near a camp keeps its terrain and
                // clearing active.
                float d = peers.Min(pos => Utils.DistanceXZ(pos, camp.Position));
                if (d > TerrainRange && !States.ContainsKey(camp.Id)) continue;
                State st = Get(camp);
                if (st.Build == null) continue;
                if (d < TerrainRange) EnsureTerrain(st);
                if (d < ClearRange) Clear(st);
            }

            TickBandits(peers, false, true);
            TickTraderCamps(peers, false, true);
        }

        private static float _nextLights;

        // Vegetation keeps regrowing, so a standing camp is cleared again on a cooldown.
        private static void Clear(State st)
        {
            if (Time.time < st.NextClear) return;
            st.NextClear = Time.time + 15f;
            // Cleared accumulates the counts VegetationClearing returns across all passes, for the
            // Describe probe.
            st.Cleared += VegetationClearing.Clear(st.Build);
        }

        // Creates the camp's terrain operations once, under a shared root object.
        public static void EnsureTerrain(State st)
        {
            // Terrain is created once per state; later calls return early until Reset or Forget
            // discards the state.
            if (st.Terrain != null || st.Build == null) return;
            // One root is shared by all camps and created lazily; individual camps never destroy
            // it.
            if (_terrainRoot == null) _terrainRoot = new GameObject("ValheimMMO_CampTerrain");
            st.Terrain = TerrainShaper.Create(st.Build.Terrain, _terrainRoot.transform);
            // TerrainAt lets SpotOf report how long ago this camp's terrain was created.
            st.TerrainAt = Time.time;
            TerrainShaper.Activate(st.Build.Shaper, true);
        }

        // The camp's keys that are currently on, as one comparable string.
        private static string KeyState(State st)
        {
            // Keys that are on are listed in KeyNames order, so the same set of keys always gives
            // the same string. For example, KeyNames a, b, c with a and c on gives "a,c".
            return string.Join(",", st.KeyNames.Where(HasKey).ToArray());
        }

        private static void Sync(State st, Vector3 me)
        {
            string key = KeyState(st);
            // A camp that is already synced is rebuilt only when its key string changes, so a
            // quiet tick costs one key check per key name.
            if (st.Synced && key == st.Keys) return;
            st.Keys = key;
            st.Synced = true;
            if (st.Root == null) st.Root = new GameObject("ValheimMMO_Camp_" + st.Camp.Id);

            foreach (PieceSpec p in st.Build.Pieces)
            {
                bool vis = Visible(p);
                // The Queued flag prevents the same piece from being added twice while it waits in
                // the queue.
                if (vis && p.Go == null && !p.Queued)
                {
                    p.Queued = true;
                    // The distance is recorded when the piece is queued and is not updated as the
                    // player moves.
                    Queue.Add(new Queued { S = st, P = p, Dist = Utils.DistanceXZ(p.Pos, me) });
                }
                else if (!vis && p.Go != null)
                {
                    // Pieces whose keys have turned off are removed at once rather than through
                    // the queue.
                    UnityEngine.Object.Destroy(p.Go);
                    p.Go = null;
                }
            }

            // Sorting farthest first puts the nearest piece at the end of the list, where Drain
            // takes it.
            Queue.Sort((a, b) => b.Dist.CompareTo(a.Dist));
        }

        // How long a freshly spawned grounded piece keeps following the ground.
        private const float SettleFor = 10f;
        // How long a piece follows the ground again after the ground under it changed.
        private const float ResettleFor = 3f;

        private static void Drain()
        {
            Settle();

            if (Queue.Count == 0) return;
            Stopwatch clock = Stopwatch.StartNew();
            int spawned = 0;
            // At least four pieces are spawned before the time budget applies. For example, if
            // each spawn takes 1 ms, four are spawned and the loop stops at 4 ms; if each takes
            // 0.2 ms, spawning continues until 3 ms have passed.
            while (Queue.Count > 0 && (spawned < 4 || clock.Elapsed.TotalMilliseconds < FrameBudgetMs))
            {
                Queued q = Queue[Queue.Count - 1];
                Queue.RemoveAt(Queue.Count - 1);
                // The flag is cleared before any skip, so a discarded entry can be queued again by
                // a later Sync.
                q.P.Queued = false;
                // An entry is dropped when its camp has despawned, its piece already exists, the
                // root is gone, or a key has changed since it was queued.
                if (!q.S.Wanted || q.P.Go != null || q.S.Root == null || !Visible(q.P)) continue;
                q.P.Go = Spawn(q.P, q.S.Root.transform, q.S.Lights);
                // A newly spawned grounded piece follows the ground for SettleFor seconds, while
                // nearby terrain may still be settling.
                if (q.P.Go != null && q.P.Grounded) Settling[q.P] = Time.time + SettleFor;
                // The count also rises when Spawn returns null, so failed spawns use up the four
                // guaranteed slots.
                spawned++;
            }
        }

        private static void Despawn(State st)
        {
            // Destroying the root removes every spawned piece, so the piece references are only
            // cleared below rather than destroyed one by one.
            if (st.Root != null) UnityEngine.Object.Destroy(st.Root);
            st.Root = null;
            // Settling entries for these pieces are left in place and leave the set on the next
            // Settle pass, because their Go is now null.
            foreach (PieceSpec p in st.Build.Pieces) { p.Go = null; p.Queued = false; }
            Queue.RemoveAll(q => q.S == st);
            st.Lights.Clear();
            // Clearing Synced makes the next Sync requeue every visible piece, even if the keys
            // have not changed.
            st.Wanted = st.Synced = false;
        }

        // ---- Expansion -------------------------------------------------------

        public static GameObject Spawn(PieceSpec piece, Transform parent, List<Light> lights)
        {
            // PrepareVisuals is passed as a callback, and station pieces also pass a predicate
            // that tests for CraftingStation components.
            GameObject go = LocalPrefab.Spawn(piece.Prefab, piece.Pos, piece.Rot, PrepareVisuals,
                true, piece.Station ? (Func<MonoBehaviour, bool>)(mb => mb is CraftingStation) : null);
            if (go == null) return null;
            if (piece.Station) CampStations.Mark(go, piece.Level);
            // The piece is parented with its world position kept, so it stays where the plan
            // placed it.
            if (parent != null) go.transform.SetParent(parent, true);

            // An open piece is animated into its open state and has its colliders disabled.
            if (piece.Open)
            {
                // Only animators that have a controller and a "state" parameter are set, so pieces
                // without that parameter are left alone.
                foreach (Animator anim in go.GetComponentsInChildren<Animator>())
                    if (anim.runtimeAnimatorController != null
                        && anim.parameters.Any(pr => pr.name == "state"))
                        anim.SetInteger("state", 1);
                foreach (Collider col in go.GetComponentsInChildren<Collider>(true)) col.enabled = false;
            }

            // Lights on inactive children are collected too, so LightLod can manage them once they
            // become active.
            if (lights != null) lights.AddRange(go.GetComponentsInChildren<Light>(true));
            return go;
        }

        // Puts a freshly spawned prefab into its dressed, static look before it is enabled.
        internal static void PrepareVisuals(GameObject go)
        {
            // Joints between pieces are not wanted on a static camp.
            foreach (Joint j in go.GetComponentsInChildren<Joint>(true))
                UnityEngine.Object.DestroyImmediate(j);
            // Show only the new model, not the worn or broken ones.
            foreach (WearNTear w in go.GetComponentsInChildren<WearNTear>(true))
            {
                if (w.m_new != null) w.m_new.SetActive(true);
                // The worn and broken models are hidden only when they are separate objects; if
                // one shared the new model, hiding it would hide the new model as well.
                if (w.m_worn != null && w.m_worn != w.m_new) w.m_worn.SetActive(false);
                if (w.m_broken != null && w.m_broken != w.m_new) w.m_broken.SetActive(false);
            }

            foreach (Fireplace fp in go.GetComponentsInChildren<Fireplace>(true))
            {
                if (fp.m_enabledObject != null) fp.m_enabledObject.SetActive(true);
                if (fp.m_enabledObjectHigh != null) fp.m_enabledObjectHigh.SetActive(true);
                // The low flame stays hidden.
                if (fp.m_enabledObjectLow != null) fp.m_enabledObjectLow.SetActive(false);
                // Full fuel, flame on.
                if (fp.m_fullObject != null) fp.m_fullObject.SetActive(true);
                if (fp.m_halfObject != null) fp.m_halfObject.SetActive(false);
                if (fp.m_emptyObject != null) fp.m_emptyObject.SetActive(false);
                if (fp.m_playerBaseObject != null) fp.m_playerBaseObject.SetActive(false);
            }

            foreach (CraftingStation cs in go.GetComponentsInChildren<CraftingStation>(true))
            {
                if (cs.m_areaMarker != null) cs.m_areaMarker.SetActive(false);
                if (cs.m_inUseObject != null) cs.m_inUseObject.SetActive(false);
                // Stations show their fire as lit.
                if (cs.m_haveFireObject != null) cs.m_haveFireObject.SetActive(true);
            }
        }

        // Only the LightBudget nearest lights within LightRange of the camera stay on.
        public const float LightRange = 40f;
        public const int LightBudget = 16;

        private static void LightLod()
        {
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;
            Vector3 from = cam.transform.position;

            NearLights.Clear();
            foreach (State st in States.Values)
            {
                if (st.Lights.Count == 0) continue;
                // Lights destroyed with their pieces are pruned from the list here, not on
                // despawn.
                st.Lights.RemoveAll(l => l == null);
                foreach (Light l in st.Lights)
                {
                    // Lights beyond the range are switched off at once; the ones in range compete
                    // for the budget below.
                    if (Vector3.Distance(l.transform.position, from) < LightRange) NearLights.Add(l);
                    else l.enabled = false;
                }
            }

            NearLights.Sort((x, y) => (x.transform.position - from).sqrMagnitude
                .CompareTo((y.transform.position - from).sqrMagnitude));
            // Lights are only switched on again here, by rank, so a light that moves back into
            // range returns on the next pass.
            for (int i = 0; i < NearLights.Count; i++) NearLights[i].enabled = i < LightBudget;
        }

        // ---- NPC placement ---------------------------------------------------

        private static readonly List<Light> NearLights = new List<Light>();

        // The standing spot and facing the camp plan gives an NPC.
        public static bool TrySpot(NpcDef def, out Vector3 pos, out float facing)
        {
            // When no spot is found or the lookup throws, the caller gets false with a zero
            // position and a facing of 0.
            pos = Vector3.zero;
            facing = 0;
            try { return FindSpot(def, ref pos, ref facing); }
            catch (Exception e) { Throttled(e); return false; }
        }

        private static bool FindSpot(NpcDef def, ref Vector3 pos, ref float facing)
        {
            NpcSpot spot = SpotOf(def, out _);
            if (spot == null) return false;
            pos = spot.Pos;
            facing = spot.Facing;
            return true;
        }

        // Same lookup as TrySpot, also reporting how long ago the camp's terrain was created.
        public static NpcSpot SpotOf(NpcDef def, out float terrainAge)
        {
            // terrainAge stays -1 when the camp has no terrain yet, or when the lookup fails
            // before reaching the camp.
            terrainAge = -1f;
            try { return FindSpotIn(def, ref terrainAge); }
            catch (Exception e) { Throttled(e); return null; }
        }

        private static NpcSpot FindSpotIn(NpcDef def, ref float terrainAge)
        {
            if (def == null || ZNetScene.instance == null || WorldGenerator.instance == null) return null;
            // An NPC with no camp belongs to "starter", here and in the sibling list below.
            string campId = string.IsNullOrEmpty(def.camp) ? "starter" : def.camp;
            if (!HasPlan(campId)) return null;
            // Looking up a spot can expand the camp on demand, even when no player is near it.
            State st = Get(Camps.Get(campId));
            if (st?.Build == null) return null;
            if (st.Terrain != null) terrainAge = Time.time - st.TerrainAt;

            // Pinned by id first, after which the order of same-role NPCs in the camp decides.
            NpcSpot spot = st.Build.Spots.FirstOrDefault(s => s.Id != null && s.Id == def.id);
            if (spot == null)
            {
                string role = RoleOf(def);
                int index = 0;
                // Every "flight" NPC shares the first spot of its role.
                if (role != "flight")
                {
                    // The index is this NPC's position among the NPCs of the same camp and role,
                    // in database order. For example, the second guard listed for a camp gets
                    // index 1 and takes the guard spot with Index 1.
                    List<NpcDef> same = QuestManager.Db.npcs
                        .Where(n => (string.IsNullOrEmpty(n.camp) ? "starter" : n.camp) == campId
                                    && RoleOf(n) == role)
                        .ToList();
                    // An NPC missing from the database gets index -1 and therefore no spot.
                    index = same.FindIndex(n => n.id == def.id);
                }

                // Only spots without an Id take part in role matching, so spots pinned to an id
                // are never given to other NPCs.
                spot = st.Build.Spots.FirstOrDefault(s => s.Id == null && s.Role == role && s.Index == index);
            }

            return spot;
        }

        public static string RoleOf(NpcDef n)
        {
            // An empty role counts as "quest" everywhere, so NPCs without a role share the quest
            // spots.
            return string.IsNullOrEmpty(n.role) ? "quest" : n.role;
        }

        // ---- Preview ---------------------------------------------------------

        // Builds a single BuildingDef on its own at the given position, outside any camp. Previews stack until
        // ClearPreviews removes them.
        public static object Preview(BuildingDef def, Vector3 at, bool terrain, bool allKeys, string theme)
        {
            TownPlan plan = new TownPlan { id = "preview" };
            plan.theme = theme == null ? "meadows" : theme;
            plan.radius = 0;
            plan.clearRadius = 0;
            // The caller's def is moved to the plan origin, so the building is centred on at.
            def.x = 0;
            def.z = 0;
            plan.buildings.Add(def);

            CampBuild build = TownBuilder.Expand(plan, "preview", at, theme, null);
            List<GameObject> objects = new List<GameObject>();

            if (terrain)
            {
                // Preview terrain objects get no parent and are tracked in the preview's object
                // list, so ClearPreviews can destroy them.
                objects.AddRange(TerrainShaper.Create(build.Terrain, null));
                TerrainShaper.Activate(build.Shaper, true);
            }

            GameObject root = new GameObject("ValheimMMO_BuildPreview");
            objects.Add(root);
            int spawned = 0;
            foreach (PieceSpec p in build.Pieces)
                if ((allKeys || Visible(p)) && Spawn(p, root.transform, null) != null) spawned++;
            // Ids start at 1, which leaves 0 free to mean all previews in ClearPreviews.
            int id = ++_previewId;
            Previews[id] = objects;
            if (terrain) PreviewShapers[id] = build.Shaper;

            Footprint fp = build.Footprints.FirstOrDefault();
            return new
            {
                id,
                pieces = build.Pieces.Count,
                spawned,
                missing = build.Missing,
                level = fp?.Level,
                yaw = fp?.Yaw,
                prefabs = build.Pieces
                    .GroupBy(p => p.Prefab)
                    .OrderByDescending(g => g.Count())
                    .ToDictionary(g => g.Key, g => g.Count()),
            };
        }

        // Removes one preview, or all of them when id is 0.
        public static int ClearPreviews(int id)
        {
            int cleared = 0;
            // The keys are copied because entries are removed while looping.
            foreach (int key in Previews.Keys.ToList())
            {
                if (id != 0 && key != id) continue;
                foreach (GameObject o in Previews[key])
                    if (o != null)
                    {
                        UnityEngine.Object.Destroy(o);
                        // The return value counts destroyed objects, including each preview root
                        // and its terrain objects, not previews.
                        cleared++;
                    }

                Previews.Remove(key);
                TerrainShaper shaper;
                if (PreviewShapers.TryGetValue(key, out shaper))
                {
                    // Each preview's terrain shaping is switched off together with its objects.
                    TerrainShaper.Activate(shaper, false);
                    PreviewShapers.Remove(key);
                }
            }

            return cleared;
        }

        private static int _previewId;
        private static readonly Dictionary<int, List<GameObject>> Previews = new Dictionary<int, List<GameObject>>();
        private static readonly Dictionary<int, TerrainShaper> PreviewShapers = new Dictionary<int, TerrainShaper>();

        // ---- Probe ------------------------------------------------------------

        // The camp's expanded build as data: footprints with their keys and spawn counts, and the NPC spots.
        public static object Describe(State st, Vector3? from)
        {
            // Every part read from Build tolerates a null build, so camps that failed to expand
            // can still be described.
            CampBuild b = st.Build;
            return new
            {
                camp = st.Camp.Id,
                name = st.Camp.Name,
                plan = b?.PlanId,
                theme = b?.Theme,
                error = st.Error,
                origin = b != null ? new float[] { Mathf.Round(b.Origin.x), Mathf.Round(b.Origin.z) } : null,
                songless = from != null ? Mathf.Round(Utils.DistanceXZ(from.Value, st.Camp.Position)) : -1f,
                pieces = b?.Pieces.Count ?? 0,
                visible = b?.Pieces.Count(Visible) ?? 0,
                spawned = b?.Pieces.Count(p => p.Go != null) ?? 0,
                queued = Queue.Count(q => q.S == st),
                terrainOps = b?.Terrain.Count ?? 0,
                husk = st.Terrain?.Count ?? 0,
                lights = st.Lights.Count,
                lightsOn = st.Lights.Count(l => l != null && l.enabled),
                cleared = st.Cleared,
                guardKeys = st.KeyNames,
                keyState = st.Keys,
                missing = b?.Missing,
                warnings = b?.Warnings,
                footprints = b?.Footprints.Select(f => new
                {
                    id = f.Id, type = f.Type,
                    x = Mathf.Round(f.Center.x * 4f) / 4f, z = Mathf.Round(f.Center.z * 4f) / 4f,
                    level = f.Level, yaw = Mathf.Round(f.Yaw), key = f.Key, notKey = f.NotKey,
                    pieces = b.Pieces.Count(p => p.Group == f.Id),
                    spawned = b.Pieces.Count(p => p.Group == f.Id && p.Go != null),
                    view = ViewOf(f),
                }).ToArray(),
                spots = b?.Spots.Select(s => new
                {
                    id = s.Id, role = s.Role, index = s.Index, building = s.Building,
                    x = Mathf.Round(s.Pos.x * 4f) / 4f, y = Mathf.Round(s.Pos.y * 4f) / 4f,
                    z = Mathf.Round(s.Pos.z * 4f) / 4f, facing = Mathf.Round(s.Facing),
                }).ToArray(),
            };
        }

        // Where to stand to see the footprint: out along its heading and to one side, turned to face its
        // centre.
        private static float[] ViewOf(Footprint f)
        {
            // For example, with Yaw 0 and Radius 10, back is 18, so the eye is 18 m along forward
            // and 7.2 m to the right of the centre.
            Vector3 head = Quaternion.Euler(0f, f.Yaw, 0f) * Vector3.forward;
            float back = f.Radius + 8f;
            Vector3 eye = f.Center + head * back + Quaternion.Euler(0f, f.Yaw, 0f) * Vector3.right * (back * 0.4f);
            Vector3 sight = f.Center - eye;
            // The heading toward the centre is wrapped into 0 to 360 degrees.
            return new[] { Mathf.Round(eye.x), Mathf.Round(eye.z), Mathf.Round(Mathf.Repeat(PieceShape.Heading(sight), 360f)) };
        }

        // ---- Types -----------------------------------------------------------

        public class State
        {
            public Camps.Camp Camp;
            public CampBuild Build;
            public string Error;
            /// <summary>
            /// Keys holds the key string from the last Sync, and KeyNames every key the build
            /// depends on.
            /// </summary>
            public string Keys = "";
            public string[] KeyNames = new string[0];
            // Owned by this mod, so safe to destroy on despawn.
            public GameObject Root;
            /// <summary>
            /// Terrain is null until EnsureTerrain runs, which is how other methods tell whether
            /// terrain shaping was activated.
            /// </summary>
            public List<GameObject> Terrain;
            public float TerrainAt;
            public readonly List<Light> Lights = new List<Light>();
            /// <summary>
            /// Wanted is true while pieces should be present; Synced is true while Keys matches the
            /// spawned set and is cleared by Despawn.
            /// </summary>
            public bool Wanted;
            public bool Synced;
            /// <summary>
            /// NextClear holds the time of the next allowed vegetation pass, and Cleared the
            /// running total.
            /// </summary>
            public float NextClear;
            public int Cleared;
        }

        /// <summary>
        /// A pending spawn: the camp, the piece, and the piece's XZ distance from the viewer when
        /// it was queued.
        /// </summary>
        private class Queued
        {
            public State S;
            public PieceSpec P;
            public float Dist;
        }
    }
}
