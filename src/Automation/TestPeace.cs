using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Automation
{
    /// <summary>
    /// Testing mode's peace control. While it is active, every wild Character within
    /// the radius of a player, a world RPC peer or a guarded camp is removed, and natural
    /// spawns from SpawnSystem, SpawnArea and CreatureSpawner are refused there.
    /// Characters created during a natural spawn call are marked wild; all others
    /// created while testing are marked non-wild.
    /// </summary>
    [HarmonyPatch]
    public static class TestPeace
    {
        public static bool On = true;
        public static float Radius = DefaultRadius;

        // Anything we recognise as an intentional spawn, so the peace can never erase an
        // encounter, raid squad, guard, rider or dungeon camp.
        private static readonly string[] OwnerKeys =
        {
            "ValheimMMO.D5.Run", "ValheimMMO.D5.Dungeon", "ValheimMMO.D5.Boss",
            "ValheimMMO.RaidMob", "ValheimMMO.WorldEvent", "ValheimMMO.QuestRun",
            "ValheimMMO.QuestNpc", "ValheimMMO.QuestGuard", "ValheimMMO.Trader",
            "ValheimMMO.TraderSeed", "ValheimMMO.BanditCamp", "ValheimMMO.HumanSeed",
            "ValheimMMO.CampGuard", "ValheimMMO.GuardSeed", "ValheimMMO.Mount",
            "ValheimMMO.MountRider", "ValheimMMO.AltarSummoner", "ValheimMMO.MechProp",
            "ValheimMMO.Summoned", "ValheimMMO.AngryAt", "ValheimMMO.TameBy",
            "ValheimMMO.Pvp", TestSpawnKey, NonWildKey
        };

        public const string WildKey = "mmo_wild";
        public const string NonWildKey = "mmo_nonwild";
        public const string TestSpawnKey = "mmo_test_spawn";

        public const float DefaultRadius = 50f;

        // Extra margin around guarded camps, added twice to the camp area.
        public const float CampMargin = 15f;

        /// <summary>
        /// Running totals. This class only ever adds to them.
        /// </summary>
        public static long Removed;
        public static long Blocked;

        // --- spawn path intent ------------------------------------------------
        // Nested natural spawn calls are counted by the patches below, so characters
        // created inside them are marked wild and all others non-wild.

        public static bool Active
        {
            // On alone does nothing; testing must also be enabled.
            get { return TestBridge.Enabled && On; }
        }

        /// <summary>
        /// THE wild definition. Ownership comes from the creature's ZDO truth, never a
        /// cache: a living, untamed non-player with a base AI, no trader and no boss,
        /// outside any interior and carrying no mod or test stamp (unless it was
        /// stamped wild).
        /// </summary>
        public static bool IsWild(Character c)
        {
            if (c == null || c is Player || c.IsDead() || c.IsTamed() || c.IsBoss()
                || c.GetComponent<Trader>() != null || InInterior(c.transform.position))
            {
                return false; // interiors are never wild
            }
            var nv = c.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null || c.GetBaseAI() == null || zdo.GetBool(ZDOVars.s_tamed, false))
            {
                return false;
            }
            // Checked before the owner stamps, so a wild mark outranks them.
            if (zdo.GetBool(WildHash, false)) // sticky once stamped
            {
                return true;
            }
            // Each owner key is tried as int, string, long and bool, so a stamp of any of these
            // types counts.
            foreach (int h in OwnerHashes)
            {
                if (zdo.GetInt(h, 0) != 0 || zdo.GetString(h, "").Length > 0
                    || zdo.GetLong(h, 0L) != 0 || zdo.GetBool(h, false))
                {
                    return false; // any mod or tool stamp means the spawn is intentional
                }
            }
            // A character with no stamp at all, such as one loaded or created while testing was
            // off, counts as wild.
            return true;
        }

        // --- spawn path guards ---------------------------------------------------

        // Periodic spawns are the main source: refuse before they happen instead of
        // spawning and erasing.
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        [HarmonyPrefix]
        private static bool SpawnSystem_Spawn_Pre(Vector3 spawnPoint, out bool __state)
        {
            __state = false;
            if (Active && NearPlayer(spawnPoint))
            {
                Blocked++;
                return false;
            }
            // Counting depends only on TestBridge.Enabled, not On, so spawns are still marked wild
            // or non-wild while the peace itself is switched off.
            if (TestBridge.Enabled)
            {
                _natural++;
                __state = true;
            }
            return true;
        }

        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        [HarmonyFinalizer]
        private static void SpawnSystem_Spawn_Fin(bool __state)
        {
            // Only a call whose prefix counted may uncount. A finalizer also runs when the prefix
            // refused the call or the original threw, so __state keeps the nesting count from
            // drifting either way.
            if (__state && _natural > 0)
            {
                _natural--;
            }
        }

        [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
        [HarmonyPrefix]
        private static bool SpawnArea_SpawnOne_Pre(SpawnArea __instance, ref bool __result, out bool __state)
        {
            __state = false;
            if (Active && NearPlayer(__instance.transform.position))
            {
                Blocked++;
                // Reports to the caller that nothing spawned.
                __result = false;
                return false;
            }
            if (TestBridge.Enabled)
            {
                _natural++;
                __state = true;
            }
            return true;
        }

        [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
        [HarmonyFinalizer]
        private static void SpawnArea_SpawnOne_Fin(bool __state)
        {
            if (__state && _natural > 0)
            {
                _natural--;
            }
        }

        // Creature spawners can place without SpawnSystem/SpawnArea, so they need their
        // own entry guard. The sweep still catches anything else that gets past.
        [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
        [HarmonyPrefix]
        private static bool CreatureSpawner_Spawn_Pre(CreatureSpawner __instance, ref ZNetView __result, out bool __state)
        {
            __state = false;
            if (Active && NearPlayer(__instance.transform.position))
            {
                Blocked++;
                // The caller receives no view, as if nothing spawned.
                __result = null;
                return false;
            }
            if (TestBridge.Enabled)
            {
                _natural++;
                __state = true;
            }
            return true;
        }

        [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
        [HarmonyFinalizer]
        private static void CreatureSpawner_Spawn_Fin(bool __state)
        {
            if (__state && _natural > 0)
            {
                _natural--;
            }
        }

        // Only freshly created objects are marked: not those loaded from an existing ZDO.
        [HarmonyPatch(typeof(ZNetView), "Awake")]
        [HarmonyPrefix]
        private static void ZNetView_Awake_Pre(out bool __state)
        {
            // Taken before Awake runs, while m_initZDO still shows whether the view is handed an
            // existing ZDO. A null one means a new object.
            __state = TestBridge.Enabled && ZNetView.m_initZDO == null && !ZNetView.m_forceDisableInit
                      && ZDOMan.instance != null;
        }

        // A new non-player character is marked wild inside a natural spawn call and
        // non-wild otherwise, unless it is a test spawn.
        [HarmonyPatch(typeof(ZNetView), "Awake")]
        [HarmonyPostfix]
        private static void ZNetView_Awake_Post(ZNetView __instance, bool __state)
        {
            if (!__state || !__instance.IsValid() || __instance.GetComponent<Character>() == null
                || __instance.GetComponent<Player>() != null)
            {
                return;
            }
            ZDO zdo = __instance.GetZDO();
            if (zdo == null || zdo.GetBool(TestSpawnKey, false))
            {
                return;
            }
            // The mark depends on whether any natural spawn call is still in progress, counted
            // across nested calls.
            zdo.Set(_natural > 0 ? WildKey : NonWildKey, true);
        }

        public static void MarkTestSpawn(GameObject go)
        {
            var nv = go != null ? go.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid())
            {
                return;
            }
            nv.GetZDO().Set(TestSpawnKey, true);
            // Clears any wild mark from Awake, which IsWild would otherwise find before the test
            // stamp.
            nv.GetZDO().Set(WildHash, false);
        }

        public static void Tick()
        {
            if (!Active || Time.time < _next || ZNetScene.instance == null)
            {
                return;
            }
            // Sweeps at most once every two seconds. _next starts at zero, so the first call
            // sweeps at once.
            _next = Time.time + 2f;
            Clear(Radius);
        }

        /// <summary>Remove every wild character within radius of a player or peer, or inside a guarded camp.</summary>
        public static int Clear(float radius)
        {
            if (ZNetScene.instance == null)
            {
                return 0;
            }
            List<Vector3> centers = Centers();
            List<Vector4> camps = GuardedCamps();
            // With no centres and no camps nothing can be in range, so the character scan is
            // skipped.
            if (centers.Count == 0 && camps.Count == 0)
            {
                return 0;
            }
            float r2 = radius * radius;
            bool server = ZNet.instance != null && ZNet.instance.IsServer();
            int removed = 0;
            // Walking a copy means destroying characters cannot change the collection being
            // iterated.
            foreach (Character c in Character.GetAllCharacters().ToArray()) // snapshot copy
            {
                if (c == null || !IsWild(c))
                {
                    continue;
                }
                Vector3 p = c.transform.position;
                bool zoned = centers.Any(v => (v - p).sqrMagnitude <= r2);
                if (!zoned)
                {
                    zoned = InCamp(camps, p);
                }
                if (!zoned)
                {
                    continue;
                }
                var nv = c.GetComponent<ZNetView>();
                // Only the owner may destroy the object. The server takes ownership first, while a
                // client leaves other players' creatures to their owner. nv is non-null here
                // because IsWild required a valid view.
                if (!nv.IsOwner())
                {
                    if (!server)
                    {
                        continue; // another player's creature while acting as a client
                    }
                    nv.ClaimOwnership();
                }
                ZNetScene.instance.Destroy(c.gameObject);
                removed++;
            }
            Removed += removed;
            return removed;
        }

        /// <summary>
        /// Peace centres: all players, plus on the server every peer with a character
        /// at its reference position.
        /// </summary>
        private static List<Vector3> Centers()
        {
            var list = new List<Vector3>();
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null)
                {
                    list.Add(p.transform.position);
                }
            }
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    // Peers without a character are skipped. Peer positions cover players who have
                    // no Player object on this machine.
                    if (peer != null && peer.m_characterID != ZDOID.None)
                    {
                        list.Add(peer.m_refPos);
                    }
                }
            }
            return list;
        }

        /// <summary>Guarded camp areas, widened by the camp margin.</summary>
        private static List<Vector4> GuardedCamps()
        {
            var list = new List<Vector4>();
            if (World.CampGuard.Count == 0)
            {
                return list;
            }
            var seen = new HashSet<string>();
            foreach (World.CampGuard guard in World.CampGuard.All)
            {
                if (guard == null || guard.Camp == null || !seen.Add(guard.Camp) || !guard.Place())
                {
                    continue; // one entry per camp
                }
                // w holds the zone radius, which is Area plus the margin on both sides. Area 20
                // gives 20 + 15 + 15 = 50.
                list.Add(new Vector4(guard.Center.x, guard.Center.y, guard.Center.z,
                    guard.Area + CampMargin + CampMargin));
            }
            return list;
        }

        private static bool InCamp(List<Vector4> camps, Vector3 at)
        {
            foreach (Vector4 camp in camps)
            {
                float dx = at.x - camp.x, dz = at.z - camp.z;
                // The camp test is horizontal only. Height is ignored, unlike the spherical
                // distance used for player centres.
                if (dx * dx + dz * dz <= camp.w * camp.w)
                {
                    return true;
                }
            }
            return false;
        }

        // --- helpers -------------------------------------------------------------
        // Interiors stand far above the world terrain; the world rules stop at that height.
        private static bool InInterior(Vector3 at)
        {
            return at.y > 1000f;
        }

        private static bool NearPlayer(Vector3 at)
        {
            // Spawns above the interior height are never refused, matching IsWild, which never
            // treats them as wild.
            if (InInterior(at))
            {
                return false;
            }
            float r2 = Radius * Radius;
            foreach (Vector3 c in Centers())
            {
                if ((c - at).sqrMagnitude <= r2)
                {
                    return true;
                }
            }
            return InCamp(GuardedCamps(), at);
        }

        /// <summary>
        /// Must stay below OwnerKeys. Static initializers run in textual order, so if it were moved
        /// above, it would read a null array.
        /// </summary>
        private static readonly int[] OwnerHashes = OwnerKeys.Select(k => k.GetStableHashCode()).ToArray();
        /// <summary>
        /// Same key as WildKey. The Awake postfix writes it by string, so both must hash alike.
        /// </summary>
        private static readonly int WildHash = "mmo_wild".GetStableHashCode();
        private static int _natural;
        private static float _next;
    }
}
