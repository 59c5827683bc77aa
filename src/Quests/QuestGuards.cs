using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Quests
{
    /// <summary>
    /// Guards around quest objective areas. Each objective with guards gets a post, which holds
    /// one slot per guard. While a player is within range of the area the post is active: missing
    /// guards respawn after the objective's respawn time, stuck ones are replaced. Once nobody has
    /// been near for a while the guards are removed again.
    ///
    /// Guards carry their post's key in their ZDO, so a later server can adopt the ones that are
    /// still in the world instead of spawning new ones beside them.
    /// </summary>
    public static class QuestGuards
    {
        public const string KeyGuard = "ValheimMMO.QuestGuard";
        public const float ActiveRange = 110f; // a player within this of the area turns it on
        public const float IdleDespawn = 300f; // five minutes with nobody near it: sent away
        public const float StuckSeconds = 20f;
        public const float LongStillSeconds = 90f;
        public const float StuckMove = 1f;

        private static WorldGenerator _gen;
        private static float _next;
        private static int _searches;

        public static int Spawned { get; private set; }
        public static int Removed { get; private set; }

        /// <summary>Server heartbeat: every two seconds.</summary>
        public static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null
                || ZoneSystem.instance == null || ZDOMan.instance == null)
            {
                // Only a missing ZNet, as when the world is left, clears the posts; not being the
                // server or a scene still loading just skips the tick.
                if (ZNet.instance == null) { Posts.Clear(); _gen = null; }
                return;
            }
            if (Time.time < _next) return;
            _next = Time.time + 2f;
            // A different world generator means a different world, so posts and their area centres
            // from the old one are dropped.
            if (WorldGenerator.instance != _gen) { Posts.Clear(); _gen = WorldGenerator.instance; }
            if (_gen == null) return;

            var peers = PlayerPositions();
            // PostOf counts this up, and only the first new post in a tick is built.
            _searches = 0;     // finding where an objective is costs, so only one new post a tick
            foreach (QuestDef q in QuestManager.Db.quests)
            {
                for (int i = 0; i < q.objectives.Count; i++)
                {
                    ObjectiveDef o = q.objectives[i];
                    if (!QuestAreas.HasArea(o) || o.guards == null || o.guards.Count == 0) continue;
                    Post post = PostOf(q, i);
                    if (post == null) continue;
                    // Distance is horizontal only, and the range grows with the area; for example,
                    // a radius of 40 turns the post on for players within 150.
                    bool near = peers.Any(p => Utils.DistanceXZ(p, post.Area.Center) < ActiveRange + post.Area.Radius);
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

        /// <summary>
        /// Whether a guard with this post key no longer belongs anywhere: the key cannot be read,
        /// its quest or objective is gone, the objective has no guards, or its post has already
        /// adopted its guards and this one is not among them.
        /// </summary>
        public static bool IsOrphan(ZDOID id, string key)
        {
            // The last '#' splits the key, so a quest id that holds a '#' still parses; for
            // example, "a#b#3" gives quest "a#b" and index 3.
            int hash = key.LastIndexOf('#');
            int i;
            if (hash < 0 || !int.TryParse(key.Substring(hash + 1), out i)) return true;
            QuestDef quest = QuestManager.Db.quests.FirstOrDefault(x => x.id == key.Substring(0, hash));
            if (quest == null || i < 0 || i >= quest.objectives.Count
                || quest.objectives[i].guards == null || quest.objectives[i].guards.Count == 0) return true;
            Post post;
            // Before its post has adopted, a guard with a valid key is kept, because Adopt may
            // still claim it.
            return Posts.TryGetValue(key, out post) && post.Adopted
                && !post.Slots.Any(s => s.Zdo == id);
        }

        // ----- Posts ------------------------------------------------------------------------------

        private sealed class Slot
        {
            public string Prefab;                       // creature prefab name
            public ZDOID Zdo = ZDOID.None;
            /// <summary>
            /// Far in the past, so a fresh slot spawns on its first Keep.
            /// </summary>
            public float DeadSince = -10000f;
            public Vector3 LastPos;                     // where it was at the last sweep
            /// <summary>
            /// Below zero means there is no reading yet, and the next sweep only records the
            /// position.
            /// </summary>
            public float StillSince = -1f;              // since when it has been holding still
        }

        private sealed class Post
        {
            public QuestAreas.Area Area;
            public ObjectiveDef Def;
            public string Key;                          // quest id#objective index, on every guard
            public bool Adopted, Active;
            public readonly List<Slot> Slots = new List<Slot>();
            public float LastNear = -10000f;
        }

        private static readonly Dictionary<string, Post> Posts = new Dictionary<string, Post>();
        private static readonly List<ZDO> Found = new List<ZDO>();

        private static Post PostOf(QuestDef q, int index)
        {
            string key = q.id + "#" + index;
            Post post;
            if (Posts.TryGetValue(key, out post)) return post;
            // only one a tick, so the area lookups are spread out rather than all at once
            if (_searches++ > 0) return null;
            QuestAreas.Area area = QuestAreas.Get(q, index);
            if (area == null) return null;
            post = new Post { Area = area, Def = q.objectives[index], Key = key };
            // Each guard entry adds 0 to 12 slots; a negative count adds none.
            foreach (GuardDef g in q.objectives[index].guards)
                for (int k = 0; k < Mathf.Clamp(g.count, 0, 12); k++)
                    post.Slots.Add(new Slot { Prefab = g.prefab });
            Posts[key] = post;
            return post;
        }

        private static List<Vector3> PlayerPositions()
        {
            var list = new List<Vector3>();
            foreach (ZNetPeer p in ZNet.instance.GetPeers()) if (p.IsReady()) list.Add(p.GetRefPos());
            // The host of a listen server is not among the peers.
            if (Player.m_localPlayer != null) list.Add(Player.m_localPlayer.transform.position); // listen server
            return list;
        }

        private static void Keep(Post post)
        {
            // Adoption runs once, before any spawning, so guards already in the world fill slots
            // instead of having new ones spawned beside them.
            if (!post.Adopted) Adopt(post);
            // Respawn is never under 30 seconds, however low the objective sets it.
            float respawn = Mathf.Max(30f, post.Def.guardRespawn);
            for (int i = 0; i < post.Slots.Count; i++)
            {
                Slot s = post.Slots[i];
                if (!s.Zdo.IsNone() && ZDOMan.instance.GetZDO(s.Zdo) != null)
                {
                    if (IsStuck(s)) Unstick(s, respawn);
                    continue;
                }
                if (!s.Zdo.IsNone())
                {
                    // the guard is gone: it comes back after the respawn time
                    s.Zdo = ZDOID.None;
                    s.DeadSince = Time.time;
                }
                if (Time.time - s.DeadSince < respawn) continue;
                Character made = Spawn(post, i, s.Prefab);
                // Sets the wait so the next try comes 30 seconds from now; for example, with
                // respawn 120, DeadSince becomes now minus 90.
                if (made == null) { s.DeadSince = Time.time - respawn + 30f; continue; } // no ground yet
                s.Zdo = made.GetComponent<ZNetView>().GetZDO().m_uid;
                s.StillSince = -1f;
            }
        }

        /// <summary>Guards left by an earlier server that still know their post and slot come back.</summary>
        private static void Adopt(Post post)
        {
            post.Adopted = true;
            Found.Clear();
            // Only guards in the sectors this search covers are adopted. Once Adopted is set,
            // IsOrphan reports any other guard with this key.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(post.Area.Center),
                new SimulationDistance(1, 0, false), Found, null);
            foreach (ZDO z in Found)
            {
                if (z.GetString(KeyGuard, "") != post.Key) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                // A guard takes the first free slot with the same prefab name. Extras, or guards
                // whose prefab is unknown, are destroyed.
                Slot slot = prefab != null
                    ? post.Slots.FirstOrDefault(s => s.Zdo.IsNone() && s.Prefab == prefab.name) : null;
                if (slot != null) slot.Zdo = z.m_uid;
                else DestroyZdo(z); // left over from a layout this post no longer has
            }
        }

        /// <summary>
        /// Places one guard at one of the area's guard spots, trying up to sixteen of them for
        /// ground to stand on, and tags it with its post.
        /// </summary>
        private static Character Spawn(Post post, int k, string prefabName)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                Plugin.Log.LogWarning("Quest guards " + post.Key + ": no creature '" + prefabName + "'");
                return null;
            }

            Vector3 pos = Vector3.zero;
            bool found = false;
            for (int attempt = 0; attempt < 16 && !found; attempt++)
            {
                Vector3 spot = QuestAreas.GuardSpot(post.Area, k, attempt);
                // Ground height comes from the world generator, so a spot can be tried before its
                // zone is loaded.
                found = GuardGround.TryStand(spot.x, spot.z, WorldGenerator.instance.GetHeight(spot.x, spot.z), out pos);
            }
            if (!found) { Plugin.Log.LogWarning(string.Format("Quest guards {0}: no free ground for guard {1}; trying again later",
                post.Key, k)); return null; }

            GameObject go = Object.Instantiate(prefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            var c = go.GetComponent<Character>();
            var view = go.GetComponent<ZNetView>();
            // Without a valid view there is no ZDO to tag, so the object is removed and Keep
            // retries later.
            if (view == null || !view.IsValid()) { Object.Destroy(go); return null; }
            // Adopt and IsOrphan recognise guards by this tag.
            view.GetZDO().Set(KeyGuard, post.Key);
            c.GetBaseAI()?.SetPatrolPoint();
            Spawned++;
            return c;
        }

        // ----- Stuck guards -----------------------------------------------------------------------

        /// <summary>Has a target but has been holding still on the spot for too long.</summary>
        private static bool IsStuck(Slot s)
        {
            ZDO z = ZDOMan.instance.GetZDO(s.Zdo);
            if (z == null) return false;
            // The position is read from the ZDO, so this also works for creatures that are not
            // loaded.
            Vector3 now = z.GetPosition();
            // no target, a first look, or having moved all restart the count
            if (!z.GetBool(ZDOVars.s_haveTargetHash, false)
                || s.StillSince < 0f || Vector3.Distance(now, s.LastPos) > StuckMove)
            {
                s.LastPos = now;
                s.StillSince = Time.time;
                return false;
            }
            // At 90 seconds or more it is replaced whether or not it is loaded. Under 20 seconds
            // it never is.
            if (Time.time - s.StillSince >= LongStillSeconds) return true;
            if (Time.time - s.StillSince < StuckSeconds) return false;
            // in between, the loaded creature itself decides
            ZNetView view = ZNetScene.instance.FindInstance(z);
            Character c = view != null && view.IsValid() ? view.GetComponent<Character>() : null;
            // An unloaded creature in the 20 to 90 second window is not treated as stuck.
            return c != null && GuardGround.IsStuck(c);
        }

        private static void Unstick(Slot s, float respawn)
        {
            ZDO z = ZDOMan.instance.GetZDO(s.Zdo);
            Plugin.Log.LogInfo("Quest guard " + s.Prefab
                + " stuck at " + (z != null ? z.GetPosition().ToString("0") : "?") + ": replaced");
            if (z != null) DestroyZdo(z);
            s.Zdo = ZDOID.None;
            s.StillSince = -1f;
            // For example, with respawn 60, DeadSince is now minus 55, so Keep spawns a new guard
            // five seconds from now.
            s.DeadSince = Time.time - respawn + 5f; // replaced five seconds from now
            Unstuck++;
        }

        public static int Unstuck { get; private set; }

        private static void Despawn(Post post)
        {
            post.Active = false;
            foreach (Slot s in post.Slots)
            {
                ZDO z = s.Zdo.IsNone() ? null : ZDOMan.instance.GetZDO(s.Zdo);
                if (z != null) DestroyZdo(z);
                s.Zdo = ZDOID.None;
                // Adopted stays set, so a returning player gets fresh spawns, not another search.
                s.DeadSince = -10000f; // respawned at once when someone comes back
            }
        }

        private static void DestroyZdo(ZDO z)
        {
            Removed++;
            ZNetView view = ZNetScene.instance.FindInstance(z);
            if (view != null && view.IsValid())
            {
                // Takes ownership before destroying; an unloaded ZDO is likewise given this
                // session as owner first.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }

        // ----- Debug ------------------------------------------------------------------------------

        public static object Report()
        {
            return Posts.Values.Select(p => new
            {
                post = p.Key, active = p.Active,
                x = Mathf.Round(p.Area.Center.x), z = Mathf.Round(p.Area.Center.z),
                nobody = Mathf.Round(Time.time - p.LastNear),
                guards = p.Slots.Select(s => new
                {
                    prefab = s.Prefab,
                    alive = !s.Zdo.IsNone() && ZDOMan.instance.GetZDO(s.Zdo) != null,
                    back = s.Zdo.IsNone() ? Mathf.Max(0f, Mathf.Round(Mathf.Max(30f, p.Def.guardRespawn) - (Time.time - s.DeadSince))) : 0f
                }).ToArray()
            }).ToArray();
        }

        /// <summary>Dev: respawn everything right now rather than in its timing.</summary>
        public static void TestRespawnNow()
        {
            foreach (Post post in Posts.Values)
                foreach (Slot s in post.Slots)
                    if (s.Zdo.IsNone()) s.DeadSince = -10000f;
            // The next ServerTick runs at once instead of waiting out the two seconds.
            _next = 0f;
        }
    }
}
