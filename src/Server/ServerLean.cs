/*
 * Sheds load on a dedicated server through Harmony patches and a per-frame Tick. Tick clamps
 * physics catch-up, applies Steam send rates once, sends finished compressed payloads, advances
 * instance prewarming, and once a second recomputes the shed level and the set of priority peers.
 * The shed level widens and slows the open-world AI throttle and trims the path-search budget, and
 * PriorityContent checks exempt interiors, events and bosses from all of it. Each creature's
 * UpdateAI passes through AiGate, which chooses full rate, a throttled run that receives the
 * skipped time, or a freeze that makes the body kinematic and switches the animator off. Round
 * payloads can be queued to a background thread, and Tick sends them on the main thread a frame
 * later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Raids;
using ValheimMMO.World;
using ValheimMMO.WorldEvents;
using Object = UnityEngine.Object;

namespace ValheimMMO.Server
{
    /// <summary>
    /// Levers for a heavily played dedicated server.  Everything here is a narrow
    /// postfix/prefix over the server instance with its own config switch.
    /// </summary>
    [HarmonyPatch]
    public static class ServerLean
    {
        /// <summary>
        /// Each entry is null until Bind runs, which is why most patches test for null before
        /// reading Value.
        /// </summary>
        public static ConfigEntry<bool> AiThrottle, CompressOffThread;
        public static ConfigEntry<float> AiRange, AiInterval, AiFreezeRange, LosSeconds, WearCycle, HighPingMs;
        public static ConfigEntry<int> PathBudget, SteamRateMinKB, SteamRateMaxKB, MaxPhysicsSteps, PriorityPaths, PrewarmSteps;
        public static ConfigEntry<bool> ShedLoad, Prewarm;
        public static ConfigEntry<float> PrewarmMs;

        /// <summary>
        /// Registers every lever under the "Performance" or "Network" section. Tick and Status read
        /// several entries without a null check, so this has to run before either of them.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            AiThrottle = ServerConfig.Bind(config, "Performance", "AiThrottle", true,
                "Creatures the server runs with no player near, not alerted and not fighting run their AI about " +
                "once a second instead of 20 times (bosses, tames and event creatures never)");
            AiRange = ServerConfig.Bind(config, "Performance", "AiThrottleRange", 60f,
                "Metres from the nearest player within which a creature's AI runs at full rate");
            AiInterval = ServerConfig.Bind(config, "Performance", "AiThrottleInterval", 1f,
                "Seconds between AI updates of a throttled creature");
            // At the default of 0, FarEnough always returns false, so creatures are throttled but
            // never frozen.
            AiFreezeRange = ServerConfig.Bind(config, "Performance", "AiFreezeRange", 0f,
                "A creature the server runs that could be throttled and has no player within this many metres is " +
                "frozen: no AI, no movement, no physics, no animation, until a player comes nearer (checked every " +
                "second). 0 = never freeze (the default until the wake-up is verified on a realm; 100 is the " +
                "intended range)");
            PathBudget = ServerConfig.Bind(config, "Performance", "PathSearchesPerTick", 4,
                "Most new path searches per AI tick (20 a second) on the server; 0 = no limit");
            LosSeconds = ServerConfig.Bind(config, "Performance", "LineOfSightCacheSeconds", 0.4f,
                "A creature's sight check on a target is remembered this long (not for targets within 10 m); 0 = off");
            WearCycle = ServerConfig.Bind(config, "Performance", "WearCycleSeconds", 3f,
                "Seconds for the server to check every building piece's wear and support once (Valheim: 1)");
            MaxPhysicsSteps = ServerConfig.Bind(config, "Performance", "MaxPhysicsStepsPerFrame", 3,
                "Most physics steps (every 0.02 s) a server frame runs; a slow frame then can't snowball. 0 = leave " +
                "Unity's default (about 3 as well; set 2 for slow CPUs)");
            // This entry is bound here but stored on PriorityContent, which owns the check it
            // switches.
            PriorityContent.Enabled = ServerConfig.Bind(config, "Performance", "PriorityContent", true,
                "Dungeon and raid interiors, world-event creatures, rifts and bosses, camp humans and quest guards " +
                "are always run by the server (every mode), never throttled or shed, and their players' updates go first");
            PriorityPaths = ServerConfig.Bind(config, "Performance", "PriorityPathSearchesPerTick", 8,
                "Path searches per AI tick kept for priority content, apart from the open world's PathSearchesPerTick");
            ShedLoad = ServerConfig.Bind(config, "Performance", "ShedLoad", true,
                "While the frame p95 stays high the open world gives up work in steps (wider and slower AI throttle, " +
                "fewer path searches, resource refresh, location resets, fall guard and pregeneration wait, far objects " +
                "sync slower); priority content never does");
            Prewarm = ServerConfig.Bind(config, "Performance", "PrewarmInstances", true,
                "Raid creatures are made as soon as the group takes the vault (not when the first player walks in), and " +
                "dungeon and raid creatures are made a few at a time over several frames");
            PrewarmSteps = ServerConfig.Bind(config, "Performance", "PrewarmPacksPerFrame", 2,
                "Most creature packs made per frame while an instance fills");
            PrewarmMs = ServerConfig.Bind(config, "Performance", "PrewarmMsPerFrame", 3f,
                "Milliseconds per frame an instance may spend making its creatures");
            SteamRateMinKB = ServerConfig.Bind(config, "Network", "SteamSendRateMinKB", 256,
                "Lowest send rate per connection Steam may drop to (KB/s); 0 = leave");
            SteamRateMaxKB = ServerConfig.Bind(config, "Network", "SteamSendRateMaxKB", 2048,
                "Highest send rate per connection (KB/s; Steam's own is 256); 0 = leave");
            HighPingMs = ServerConfig.Bind(config, "Network", "HighPingSyncMs", 250f,
                "Players with a ping above this get world updates every other round, above twice this every fourth; " +
                "0 = off");
            CompressOffThread = ServerConfig.Bind(config, "Network", "CompressOffThread", true,
                "Compress world updates on a worker thread (they go out a frame later)");
        }

        /// <summary>
        /// When this is false, nearly every patch below returns at once and lets the game's own
        /// code run.
        /// </summary>
        static bool Active => ZNet.instance != null && ZNet.instance.IsDedicated() && ServerSimulation.Enabled;

        /// <summary>Object for the dev command: how often each lever acted.</summary>
        public static object Status()
        {
            // Copies only the "lean." counters, keeping each one's call count, while holding the
            // dictionary's lock.
            Dictionary<string, long> counters;
            lock (ServerPerf.Counters)
            {
                counters = ServerPerf.Counters
                    .Where(kv => kv.Key.StartsWith("lean."))
                    .ToDictionary(kv => kv.Key, kv => kv.Value.Calls);
            }
            // The effective values show the shed level at work. For example, AiRange 60 at shed
            // level 2 gives 120 m, and PathBudget 4 at level 3 gives max(1, 1) = 1 search per
            // tick.
            return new
            {
                active = Active,
                aiThrottle = AiThrottle.Value, aiRange = AiRange.Value,
                aiInterval = AiInterval.Value, pathBudget = PathBudget.Value,
                losSeconds = LosSeconds.Value, wearCycle = WearCycle.Value,
                maxPhysicsSteps = MaxPhysicsSteps.Value, highPingMs = HighPingMs.Value,
                compressOffThread = CompressOffThread.Value,
                steamSendMinKB = SteamRateMinKB.Value, steamSendMaxKB = SteamRateMaxKB.Value,
                aiFreezeRange = AiFreezeRange.Value, frozen = _frozenNow,
                shedLoad = ShedLoad.Value, shedLevel = ShedLevel,
                shedFactor = ShedFactor, frameP95Ms = PressureP95, framePressureMs = FramePressureMs,
                effectiveAiRange = AiRange.Value * ShedFactor,
                effectiveAiInterval = AiInterval.Value * ShedFactor,
                effectivePathSearches = Mathf.Max(1, PathBudget.Value - ShedLevel),
                priorityPaths = PriorityPaths.Value, priorityPeers = PriorityPeers.Count,
                prewarm = Prewarm.Value, priorityContent = PriorityContent.Enabled.Value,
                fixedDelta = Time.fixedDeltaTime, maximumDelta = Time.maximumDeltaTime,
                wearSeconds = WearSeconds(),
                compressPending = Pending,
                counters
            };
        }

        /// <summary>Dev: how one creature is treated by the server.</summary>
        public static object AiInfo(ZDOID id)
        {
            // Each lookup can come back null, and the ones after it then fall back to null or
            // false. A creature has an AiState only after AiGate has run for it with the throttle
            // on.
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            ZNetView netView = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            GameObject go = netView != null ? netView.gameObject : null;
            BaseAI ai = go != null ? go.GetComponent<BaseAI>() : null;
            AiState s = null;
            if (ai != null)
            {
                // TryGetValue leaves s null when there is no entry, so throttled and frozen then
                // read false.
                AiStates.TryGetValue(ai, out s);
            }
            return new
            {
                instance = go != null,
                priority = zdo != null && PriorityContent.Is(zdo),
                throttled = s?.Throttled == true,
                frozen = s?.Frozen == true,
                owner = zdo?.GetOwner() ?? 0,
                position = zdo != null ? new { x = zdo.GetPosition().x, y = zdo.GetPosition().y, z = zdo.GetPosition().z } : null,
                ours = zdo != null && zdo.GetOwner() == ZDOMan.GetSessionID()
            };
        }

        /// <summary>0..3; always 0 when the lever is off.</summary>
        public static int ShedLevel => ShedLoad == null || !ShedLoad.Value ? 0 : Shed.Level;

        /// <summary>How much wider and slower the open-world AI throttle gets at the current shed level.</summary>
        public static float ShedFactor => ShedLevel switch
        {
            0 => 1f,
            1 => 1.5f,
            2 => 2f,
            _ => 3f
        };

        /// <summary>
        /// Refreshed once a second by UpdateShed, and kept even when shedding is off so that Status
        /// can show it.
        /// </summary>
        public static float PressureP95 { get; private set; }

        /// <summary>
        /// Holds the current level and the slow-frame threshold. UpdateShed feeds it one p95 sample
        /// a second.
        /// </summary>
        static readonly ShedController Shed = new ShedController();

        /// <summary>Set by the dev command; -1 = use the measured frame time.</summary>
        public static float FramePressureMs = -1f;

        /// <summary>
        /// Runs once a second from Tick, before RefreshPriorityPeers.
        /// </summary>
        static void UpdateShed()
        {
            // Uses the configured slow-frame p95, or 28 ms while that entry has not been bound.
            Shed.SlowMs = ServerSimulation.SlowP95 != null ? ServerSimulation.SlowP95.Value : 28f;
            // The dev command's number stands in for the measured frame while it is up.
            float p95;
            if (FramePressureMs >= 0f)
            {
                p95 = FramePressureMs;
            }
            else
            {
                // The second argument is 10. `frames` reports how much data stood behind the
                // figure.
                p95 = ServerSimulation.Auto.P95(Time.unscaledTime, 10f, out float frames);
                if (frames < 0.5f) { p95 = 0f; } // Starting: no frames measured yet is not a quiet server
            }
            PressureP95 = p95;
            // With the lever off, the level is forced to 0 and still recorded, so the counter
            // reads 0 rather than a stale level.
            if (ShedLoad == null || !ShedLoad.Value)
            {
                Shed.Level = 0;
                ServerPerf.Get("lean.shedLevel").Add(0);
                return;
            }
            // When Update returns true, a warning with the new level and the triggering p95 goes
            // to the log.
            if (Shed.Update(Time.unscaledTime, p95))
            {
                Plugin.Log.LogWarning($"Server lean: load shedding level {Shed.Level} (frame p95 {p95:0.0} ms): the open world waits, " +
                    "dungeons, raids, events and camps do not");
            }
            ServerPerf.Get("lean.shedLevel").Add(Shed.Level);
        }

        /// <summary>
        /// Should the open world postpone this pass now and catch it up next round.  Resource refresh and
        /// location resets wait from level 2, every other pass from level 3.
        /// Never queried for priority content.
        /// </summary>
        public static bool Defer(string what)
        {
            // "resources" and "locationReset" yield at level 2, and any other name at level 3. For
            // example, Defer("resources") at level 2 is true, while Defer("fallGuard") at level 2
            // is false and becomes true at level 3.
            int threshold = what == "resources" || what == "locationReset" ? 2 : 3;
            bool deferred = ShedLevel >= threshold;
            if (deferred) { ServerPerf.Get("lean.deferred." + what).Add(1); }
            return deferred;
        }

        /// <summary>
        /// Rebuilt once a second. Read by the send-order postfix and by SkipHighPing.
        /// </summary>
        static readonly HashSet<long> PriorityPeers = new HashSet<long>();

        /// <summary>Is this peer's player near a server-run instance or a world event.</summary>
        public static bool IsPriorityPeer(long uid) => PriorityPeers.Contains(uid);

        /// <summary>
        /// Clears the set first, so turning PriorityContent off empties it on the next refresh.
        /// </summary>
        static void RefreshPriorityPeers()
        {
            PriorityPeers.Clear();
            if (PriorityContent.Enabled == null || !PriorityContent.Enabled.Value) { return; }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) { continue; }
                Vector3 pos = peer.GetRefPos();
                // A reference position more than 1000 m up counts as a server-run interior unless
                // it lies inside a basement.
                bool priority = pos.y > 1000f && !Building.Basements.IsBasement(pos);
                if (!priority)
                {
                    foreach (var run in WorldEventServer.Runs)
                    {
                        // Only runs in phase "running" or "soon" count, and only within 120 m
                        // measured horizontally.
                        if ((run.Phase == "running" || run.Phase == "soon") && Utils.DistanceXZ(run.Spot, pos) < 120f)
                        {
                            priority = true;
                            break;
                        }
                    }
                }
                if (priority) { PriorityPeers.Add(peer.m_uid); }
            }
            ServerPerf.Get("lean.priorityPlayers").Add(PriorityPeers.Count);
        }

        /// <summary>
        /// Who the round is for first: for a priority peer, its priority objects are moved to the front of the
        /// round, so a player in a server-run interior or near a world-event run gets them before the rest.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "ServerSortSendZDOS"), HarmonyPostfix]
        static void ZDOMan_ServerSortSendZDOS(List<ZDO> objects, object peer)
        {
            // Returns early when there is nothing to gain: no priority peers at all, a peer that
            // isn't one, or fewer than two objects to reorder.
            if (PriorityPeers.Count == 0 || !IsPriorityPeer(NetInterest.UidOf(peer)) || objects.Count < 2) { return; }
            // Front and Back are reused static buffers, cleared here because they still hold the
            // previous call's objects.
            Front.Clear();
            Back.Clear();
            foreach (ZDO zdo in objects)
            {
                (PriorityContent.Is(zdo, true) ? Front : Back).Add(zdo);
            }
            // If every object falls into one group, the order would not change, so the list is
            // left untouched.
            if (Front.Count == 0 || Back.Count == 0) { return; }
            objects.Clear();
            objects.AddRange(Front);
            objects.AddRange(Back);
            ServerPerf.Get("lean.priorityFirst").Add(Front.Count);
        }

        static readonly List<ZDO> Front = new List<ZDO>();
        static readonly List<ZDO> Back = new List<ZDO>();

        /// <summary>Dungeon and raid creatures are made a few packs a frame as an instance fills.</summary>
        public static bool PrewarmOn => Prewarm != null && Prewarm.Value && ZNet.instance != null && ZNet.instance.IsDedicated();

        /// <summary>
        /// Each step count is summed from dungeons and raids. Both receive the same per-frame pack
        /// and millisecond limits.
        /// </summary>
        static void WarmInstances()
        {
            if (!PrewarmOn) { return; }
            var sw = Stopwatch.StartNew();
            int steps = DungeonEncounters.AdvanceWarm(PrewarmSteps.Value, PrewarmMs.Value) +
                        RaidServer.AdvanceWarm(PrewarmSteps.Value, PrewarmMs.Value);
            // Time and steps are recorded only on frames that actually built something.
            if (steps > 0)
            {
                ServerPerf.Add("lean.warm", sw);
                ServerPerf.Get("lean.warmSteps").Add(steps);
            }
        }

        // ----- AI throttling ------------------------------------------------

        /// <summary>Per-creature throttle and freeze state.</summary>
        sealed class AiState
        {
            public float Next;
            public float Recheck;
            public float Acc;
            public float PrioAt;
            public bool Throttled;
            public bool Prio;
            public bool Frozen;
            public bool WasKinematic;
            public bool AnimWasOn;
            public Character Char;
            public int Salt;             // Spreads the creatures over the interval
        }

        /// <summary>
        /// The table holds each BaseAI weakly, so a destroyed creature's state is collected along
        /// with it.
        /// </summary>
        static readonly ConditionalWeakTable<BaseAI, AiState> AiStates = new ConditionalWeakTable<BaseAI, AiState>();
        /// <summary>
        /// Player reference positions, rebuilt at most once per frame and shared by every
        /// CanThrottle call in that frame.
        /// </summary>
        static readonly List<Vector3> Players = new List<Vector3>();
        static int _playersFrame = -1;
        /// <summary>
        /// The number of frozen creatures. Freeze raises it, and Thaw lowers it but never below 0.
        /// </summary>
        static int _frozenNow;

        public static int FrozenCount => _frozenNow;

        /// <summary>
        /// MonsterAI and AnimalAI share one gate. Returning false skips the game's UpdateAI for
        /// that tick.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI"), HarmonyPrefix]
        static bool MonsterAI_UpdateAI(MonsterAI __instance, ref float dt) => AiGate(__instance, ref dt);

        [HarmonyPatch(typeof(AnimalAI), "UpdateAI"), HarmonyPrefix]
        static bool AnimalAI_UpdateAI(AnimalAI __instance, ref float dt) => AiGate(__instance, ref dt);

        static bool AiGate(BaseAI ai, ref float dt)
        {
            // When the lever is off or the server is not active, a creature left frozen is thawed
            // the next time its UpdateAI comes around.
            if (AiThrottle == null || !AiThrottle.Value || !Active)
            {
                if (_frozenNow > 0 && AiStates.TryGetValue(ai, out AiState stale) && stale.Frozen) { Thaw(stale); }
                return true;
            }
            // The instance ID serves as the salt, so each creature gets a fixed, distinct offset
            // within the interval.
            AiState s = AiStates.GetValue(ai, a => new AiState { Char = a.GetComponent<Character>(), Salt = a.GetInstanceID() });
            float now = Time.time;
            // The priority lookup is repeated at most every 2 s per creature.
            if (now > s.PrioAt)
            {
                s.PrioAt = now + 2f;
                s.Prio = s.Char != null && PriorityContent.Is(s.Char);
            }
            if (s.Prio) // Dungeon / raid / event content always gets its full AI
            {
                Thaw(s);
                s.Throttled = false;
                // Time skipped while throttled is paid back, capped at 2 s. For example, 0.9 s
                // owed plus a 0.05 s tick gives dt = 0.95.
                if (s.Acc > 0f) { dt = Mathf.Min(dt + s.Acc, 2f); s.Acc = 0f; }
                return true;
            }
            if (s.Frozen)
            {
                // No AI, no sensing, no movement: the object is asleep until the second-check below finds a player near
                if (now < s.Next)
                {
                    ServerPerf.Get("lean.aiSkipped").Add(1);
                    return false;
                }
                // Still far from every player and still eligible, so it sleeps another second.
                if (CanThrottle(ai, s, out float near) && FarEnough(near))
                {
                    s.Next = now + 1f;
                    return false;
                }
                // Waking up starts at full rate. The time spent frozen is dropped rather than paid
                // back, and throttling is reconsidered only 0.5 s later.
                Thaw(s);
                s.Throttled = false;
                s.Acc = 0f;
                s.Recheck = now + 0.5f;
                return true;
            }

            // Throttled and not yet due: the skipped dt is banked so the next run can make up the
            // time.
            if (s.Throttled && now < s.Next)
            {
                s.Acc += dt;
                ServerPerf.Get("lean.aiSkipped").Add(1);
                return false;
            }
            // A creature at full rate reconsiders throttling only every 0.5 s, so the costly
            // CanThrottle check runs at most twice a second.
            if (!s.Throttled && now < s.Recheck) { return true; }
            s.Recheck = now + 0.5f;

            if (CanThrottle(ai, s, out float nearest2))
            {
                // Eligible and beyond the freeze range: it is frozen now instead of throttled.
                if (FarEnough(nearest2))
                {
                    Freeze(s);
                    s.Next = now + 1f;
                    return false;
                }
                // The interval never drops below 0.1 s. With AiInterval 1 and ShedFactor 1.5, it
                // is 1.5 s.
                float interval = Mathf.Max(0.1f, AiInterval.Value * ShedFactor);
                // The next run falls between 0.75 and 1.25 intervals away. Salt & 0xff = 128 gives
                // 0.75 + 0.5 × 0.502 ≈ 1.0, so about 1.5 s.
                s.Next = now + interval * (0.75f + 0.5f * ((s.Salt & 0xff) / 255f));
                // On the first throttled pass, the delay is 0 to 1 interval: 128/255 × 1.5 ≈ 0.75
                // s. This keeps creatures that became eligible together from running in step.
                if (!s.Throttled) { s.Next = now + interval * ((s.Salt & 0xff) / 255f); } // First run spread out too
                s.Throttled = true;
                // The owed time is handed over but capped at 2.5 intervals, which is 3.75 s at a
                // 1.5 s interval.
                dt = Mathf.Min(dt + s.Acc, interval * 2.5f);
                s.Acc = 0f;
                ServerPerf.Get("lean.aiRun").Add(1);
                return true;
            }
            // A player is near, or something else makes the creature ineligible, so full rate
            // resumes and banked time is paid back, capped at 2 s.
            s.Throttled = false;
            if (s.Acc > 0f) { dt = Mathf.Min(dt + s.Acc, 2f); s.Acc = 0f; }
            return true;
        }

        /// <summary>Is the nearest player (squared distance) beyond the freeze range.</summary>
        static bool FarEnough(float nearest2) =>
            AiFreezeRange != null && AiFreezeRange.Value > 0f && nearest2 > AiFreezeRange.Value * AiFreezeRange.Value;

        /// <summary>
        /// Delegates reading Character's private body and animator fields. SyncVelocity is looked
        /// up by reflection and is called through ?. in case the lookup returned null.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, Rigidbody> BodyOf = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        static readonly System.Reflection.MethodInfo SyncVelocity = AccessTools.Method(typeof(Character), "SyncVelocity");

        /// <summary>Stops the creature's body and animation until it is thawed.</summary>
        static void Freeze(AiState s)
        {
            Character c = s.Char;
            // The Frozen guard keeps a second Freeze from overwriting the saved state and from
            // counting the creature twice.
            if (c == null || s.Frozen) { return; }
            Rigidbody body = BodyOf(c);
            if (body != null)
            {
                // Velocity is zeroed only on a body that is still dynamic, before SyncVelocity is
                // called and the body is made kinematic.
                if (!body.isKinematic) { body.linearVelocity = Vector3.zero; }
                SyncVelocity?.Invoke(c, null);
                // The prior kinematic and animator flags are saved so Thaw restores them exactly,
                // rather than forcing the body dynamic and the animator on.
                s.WasKinematic = body.isKinematic;
                body.isKinematic = true;
            }
            Animator animator = AnimatorOf(c);
            if (animator != null)
            {
                s.AnimWasOn = animator.enabled;
                animator.enabled = false;
            }
            s.Frozen = true;
            _frozenNow++;
            ServerPerf.Get("lean.frozen").Add(_frozenNow);
        }

        /// <summary>Gives a frozen creature its body and animation back as they were.</summary>
        static void Thaw(AiState s)
        {
            // Frozen is cleared and the count lowered even when the Character is gone, so the
            // count does not stay raised for destroyed creatures.
            if (!s.Frozen) { return; }
            s.Frozen = false;
            _frozenNow = Mathf.Max(0, _frozenNow - 1);
            Character c = s.Char;
            if (c == null) { return; }
            Rigidbody body = BodyOf(c);
            if (body != null) { body.isKinematic = s.WasKinematic; }
            Animator animator = AnimatorOf(c);
            if (animator != null) { animator.enabled = s.AnimWasOn; }
            ServerPerf.Get("lean.thawed").Add(1);
        }

        /// <summary>Dev: is the creature behind this object frozen.</summary>
        public static bool IsFrozenZdo(ZDOID id)
        {
            // Returns false when any link from ID to object to BaseAI to state is missing.
            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            ZNetView netView = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
            BaseAI ai = netView != null ? netView.GetComponent<BaseAI>() : null;
            return ai != null && AiStates.TryGetValue(ai, out AiState s) && s.Frozen;
        }

        /// <summary>
        /// Read by the fixed-update prefixes every physics step, so it exits cheaply whenever
        /// freezing is off.
        /// </summary>
        static bool IsFrozen(Character c)
        {
            if (!Active || AiFreezeRange == null || AiFreezeRange.Value <= 0f) { return false; }
            BaseAI ai = c.GetBaseAI();
            return ai != null && AiStates.TryGetValue(ai, out AiState s) && s.Frozen;
        }

        /// <summary>
        /// Skipping CustomFixedUpdate is what stops a frozen creature's movement and physics work.
        /// </summary>
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate"), HarmonyPrefix]
        static bool Character_CustomFixedUpdate(Character __instance) => !IsFrozen(__instance);

        /// <summary>
        /// Humanoid is patched on its own because Harmony patches the method declared on that type.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "CustomFixedUpdate"), HarmonyPrefix]
        static bool Humanoid_CustomFixedUpdate(Humanoid __instance) => !IsFrozen(__instance);

        /// <summary>
        /// On a headless server, UpdateMotion is skipped for any non-player creature with a
        /// kinematic body, frozen or not.
        /// </summary>
        [HarmonyPatch(typeof(Character), "UpdateMotion"), HarmonyPrefix]
        static bool Character_UpdateMotion(Character __instance) => !KinematicNpc(__instance);

        /// <summary>A headless server moves no creature whose body is kinematic.</summary>
        static bool KinematicNpc(Character c)
        {
            if (!Headless.Is || c == null || c.IsPlayer()) { return false; }
            Rigidbody body = BodyOf(c);
            return body != null && body.isKinematic;
        }

        /// <summary>
        /// Mortal, alive, in its own territory, owned by this server, wanting nothing, and with no
        /// player within AiRange: it can only be standing there.  Everything that can change that -
        /// an attack, a spawn, a mob running in whose range UpdateAI keeps running first - is picked
        /// back up by the check in AiGate.
        /// </summary>
        static bool CanThrottle(BaseAI ai, AiState s, out float nearest2)
        {
            // Starts at the largest value, so a creature with no players to measure counts as
            // infinitely far away.
            nearest2 = float.MaxValue;
            Character c = s.Char;
            // Any damage below 99.9% health keeps a creature at full AI, as does being dead, a
            // boss, tamed, attacking or staggering.
            if (c == null || c.IsDead() || c.IsBoss() || c.IsTamed() || c.InAttack() || c.IsStaggering() ||
                c.GetHealthPercentage() < 0.999f) { return false; }
            ZNetView nv = ai.GetComponent<ZNetView>();
            // Only creatures this server owns are throttled. An invalid view also falls back to
            // full rate.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) { return false; }
            if (ai.IsAlerted() || ai.GetTargetCreature() != null) { return false; }
            if (ai is MonsterAI mon && (mon.IsEventCreature() || mon.GetStaticTarget() != null || mon.GetFollowTarget() != null)) { return false; } // Sentinels, event spawns
            if (Threat.Of(c) != null || CreatureAI.IsReturning(c)) { return false; }            // Stranger pressure, tether job
            if (WorldEventPatches.IsEventCreature(c)) { return false; }                           // Incursions, rifts, bosses - their minute belongs to them
            // Every player, not one arbitrarily chosen element of the set
            if (_playersFrame != Time.frameCount)
            {
                _playersFrame = Time.frameCount;
                Players.Clear();
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    if (peer.IsReady()) { Players.Add(peer.GetRefPos()); }
                }
                Players.AddRange(ServerSimulation.VirtualPlayers); // Verification-only; none in a live server
            }
            // The range widens with the shed level. For example, 60 m × 1.5 = 90 m, giving r2 =
            // 8100. The loop stops at the first player inside it, since the answer is then false
            // anyway.
            float r = AiRange.Value * ShedFactor, r2 = r * r;
            Vector3 pos = c.transform.position;
            foreach (Vector3 p in Players)
            {
                float d2 = (p - pos).sqrMagnitude;
                if (d2 < nearest2) { nearest2 = d2; }
                if (d2 < r2) { return false; }
            }
            return true;
        }

        /// <summary>
        /// At most PathBudget new path searches per AI tick in the open world and PriorityPaths for priority
        /// content; a search over the budget is answered with the creature's last search result.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "FindPath"), HarmonyPrefix]
        static bool BaseAI_FindPath(BaseAI __instance, Vector3 target, ref bool __result)
        {
            // A budget of 0 or less turns the limit off.
            if (PathBudget == null || PathBudget.Value <= 0 || !Active) { return true; }
            float t = Time.time;
            float lastTime = LastFindTime(__instance);
            // Queries the game's own gate answers without a new search are not counted.
            if (t - lastTime < 1f || Vector3.Distance(target, LastFindTarget(__instance)) < 1f && t - lastTime < 5f) { return true; }
            // Ticks are 50 ms buckets: t = 12.34 s gives tick 246. Both counters reset whenever
            // the bucket changes.
            int tick = Mathf.FloorToInt(t * 20f);
            if (tick != _pathFrameTick) { _pathFrameTick = tick; _pathsThisTick = 0; _pathsPriorityTick = 0; }
            // Priority creatures draw on their own budget, so open-world searches never crowd them
            // out.
            if (IsPriorityTransform(__instance.transform))
            {
                if (_pathsPriorityTick >= PriorityPaths.Value)
                {
                    // The answer the last search gave, not an empty path
                    __result = LastFindResult(__instance);
                    ServerPerf.Get("lean.pathDeferredPriority").Add(1);
                    return false;
                }
                _pathsPriorityTick++;
                ServerPerf.Get("lean.pathSearchPriority").Add(1);
                return true;
            }
            // The open-world budget loses one search per shed level but never drops below 1. For
            // example, 4 at level 3 becomes 1.
            int budget = Mathf.Max(1, PathBudget.Value - ShedLevel); // A busy server finds a little less often
            if (_pathsThisTick >= budget)
            {
                // Over budget: the creature gets its previous found/not-found answer and can
                // search again in a later tick.
                __result = LastFindResult(__instance);
                ServerPerf.Get("lean.pathDeferred").Add(1);
                return false;
            }
            _pathsThisTick++;
            ServerPerf.Get("lean.pathSearch").Add(1);
            return true;
        }

        static readonly AccessTools.FieldRef<BaseAI, float> LastFindTime = AccessTools.FieldRefAccess<BaseAI, float>("m_lastFindPathTime");
        static readonly AccessTools.FieldRef<BaseAI, Vector3> LastFindTarget = AccessTools.FieldRefAccess<BaseAI, Vector3>("m_lastFindPathTarget");
        static readonly AccessTools.FieldRef<BaseAI, bool> LastFindResult = AccessTools.FieldRefAccess<BaseAI, bool>("m_lastFindPathResult");
        static int _pathFrameTick = -1;
        static int _pathsThisTick;
        static int _pathsPriorityTick;

        /// <summary>
        /// Sight checks are a large part of UpdateAI and the answer barely moves from one half second
        /// to the next, so repeats of the same from/to are answered from the previous one.  Targets
        /// close by are never cached: a monster standing on a player must see every frame.
        /// </summary>
        struct Seen { public float At; public bool Result; }
        /// <summary>
        /// Keyed by the viewer and target pair. Entries expire by age on read, and the whole table
        /// is cleared periodically.
        /// </summary>
        static readonly Dictionary<long, Seen> LosCache = new Dictionary<long, Seen>();
        static float _nextLosPrune;

        /// <summary>
        /// The prefix passes the cache key to the postfix through __state. A key of 0 means this
        /// call is not cached.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "CanSeeTarget", new[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character) }), HarmonyPrefix]
        static bool BaseAI_CanSeeTarget(Transform me, Character target, ref bool __result, out long __state)
        {
            __state = 0;
            if (LosSeconds == null || LosSeconds.Value <= 0f || !Active || me == null || target == null) { return true; }
            // 100 is 10 m squared.
            if ((target.transform.position - me.position).sqrMagnitude < 100f) { return true; } // 10 m: react at once
            if (IsPriorityTransform(me)) { return true; } // A dungeon pack's sight ray on a cached "no" is a skipped agro round
            // The viewer's instance ID goes in the high 32 bits and the target's ID, as unsigned,
            // in the low bits.
            long key = ((long)me.GetInstanceID() << 32) ^ (uint)target.GetInstanceID();
            float now = Time.time;
            // An entry younger than LosSeconds answers directly. At 0.4 s, an answer from 0.3 s
            // ago is reused.
            if (LosCache.TryGetValue(key, out Seen s) && now - s.At < LosSeconds.Value)
            {
                __result = s.Result;
                ServerPerf.Get("lean.losHit").Add(1);
                return false;
            }
            __state = key;
            return true;
        }

        [HarmonyPatch(typeof(BaseAI), "CanSeeTarget", new[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character) }), HarmonyPostfix]
        static void BaseAI_CanSeeTarget_Post(bool __result, long __state)
        {
            // Calls the prefix let through uncached never write an entry.
            if (__state == 0) { return; }
            float now = Time.time;
            // The table is wiped whole every 20 s, or sooner once it passes 20000 entries, rather
            // than expiring entries one by one.
            if (now > _nextLosPrune || LosCache.Count > 20000)
            {
                _nextLosPrune = now + 20f;
                LosCache.Clear();
            }
            LosCache[__state] = new Seen { At = now, Result = __result };
            ServerPerf.Get("lean.losCheck").Add(1);
        }

        /// <summary>
        /// Maps a transform's instance ID to the flag's expiry time and the flag.
        /// </summary>
        static readonly Dictionary<int, KeyValuePair<float, bool>> PrioOf = new Dictionary<int, KeyValuePair<float, bool>>();

        /// <summary>
        /// Cached per transform for 5 s: the lookups behind the flag are expensive and are asked for
        /// every pack member's sight checks and path searches.
        /// </summary>
        static bool IsPriorityTransform(Transform me)
        {
            int key = me.GetInstanceID();
            float now = Time.time;
            if (PrioOf.TryGetValue(key, out var hit) && now < hit.Key) { return hit.Value; }
            // Past 20000 entries the map is simply cleared, since keys for destroyed pack members
            // would otherwise pile up.
            if (PrioOf.Count > 20000) { PrioOf.Clear(); } // Pack members churn; recompute beats holding a GameObject
            bool prio = PriorityContent.Is(me);
            PrioOf[key] = new KeyValuePair<float, bool>(now + 5f, prio);
            return prio;
        }

        // ----- Wear and tear cycle --------------------------------------

        static float WearSeconds()
        {
            // Returns the game's 1 s whenever the lever is unbound or the server is inactive, so
            // the patched updater behaves as unpatched. Otherwise the value is kept between 1 and
            // 30 s.
            if (WearCycle == null || !Active) { return 1f; }
            return Mathf.Clamp(WearCycle.Value, 1f, 30f);
        }

        /// <summary>
        /// The updater's 1 s cycle constant is replaced by WearSeconds(): one support pass over the
        /// buildings per cycle instead of per second.
        /// </summary>
        [HarmonyPatch(typeof(WearNTearUpdater), "UpdateWearNTear"), HarmonyTranspiler]
        static IEnumerable<CodeInstruction> WearNTearUpdater_Update(IEnumerable<CodeInstruction> instructions)
        {
            var cycle = AccessTools.Method(typeof(ServerLean), nameof(WearSeconds));
            int n = 0;
            foreach (var ins in instructions)
            {
                if (ins.opcode == OpCodes.Ldc_R4 && ins.operand is float f && f == 1f)
                {
                    ins.opcode = OpCodes.Call;
                    ins.operand = cycle;
                    n++;
                }
                yield return ins;
            }
            // If no such constant is found, the method is left as it was and a warning is logged.
            if (n == 0) { Plugin.Log.LogWarning("ServerLean: the wear cycle was not found in WearNTearUpdater"); }
        }

        // ----- Per-frame steering ---------------------------------------

        static bool _applied;

        /// <summary>
        /// Called every frame. The first-run block runs only once, and the physics clamp is
        /// reapplied whenever it drifts.
        /// </summary>
        public static void Tick()
        {
            if (!Active) { return; }
            if (!_applied)
            {
                _applied = true;
                // Example: 0.02 s × 3 steps gives maximumDelta = 0.06 s.
                if (MaxPhysicsSteps.Value > 0)
                {
                    // A slow frame then runs at most this many catch-up steps instead of all of them
                    Time.maximumDeltaTime = Time.fixedDeltaTime * MaxPhysicsSteps.Value;
                }
                ApplySteamRates();
            }
            if (MaxPhysicsSteps != null && MaxPhysicsSteps.Value > 0 &&
                !Mathf.Approximately(Time.maximumDeltaTime, Time.fixedDeltaTime * MaxPhysicsSteps.Value))
            {
                // Unity rewrites this when quality settings change; keep the clamp in place
                Time.maximumDeltaTime = Time.fixedDeltaTime * MaxPhysicsSteps.Value;
            }
            // Payloads compressed by the worker are sent here on the main thread, then the backlog
            // size is recorded.
            DrainCompressed();
            ServerPerf.Get("lean.compressPending").Add(Pending);
            WarmInstances();
            // Once a second, the shed level is updated before the priority peers are rebuilt.
            if (Time.time >= _nextSecond)
            {
                _nextSecond = Time.time + 1f;
                UpdateShed();
                RefreshPriorityPeers();
            }
        }

        static float _nextSecond;

        /// <summary>Sets Steam's lowest and highest send rate for every connection.</summary>
        static void ApplySteamRates()
        {
            // Any exception from the Steam calls is logged as a warning and does not stop Tick.
            try
            {
                if (SteamRateMinKB.Value > 0)
                {
                    // KB are converted to bytes: 256 × 1024 = 262144 and 2048 × 1024 = 2097152. A
                    // value of 0 leaves Steam's own setting in place.
                    SetSteamRate(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin, SteamRateMinKB.Value * 1024);
                }
                if (SteamRateMaxKB.Value > 0)
                {
                    SetSteamRate(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax, SteamRateMaxKB.Value * 1024);
                }
                Plugin.Log.LogInfo($"Server lean: Steam send rate {SteamRateMinKB.Value}..{SteamRateMaxKB.Value} KB/s, " +
                    $"physics steps per frame {MaxPhysicsSteps.Value}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Server lean: could not set the Steam send rates: " + e.Message);
            }
        }

        /// <summary>
        /// Tries the game-server networking interface first, and falls back to the client interface
        /// if that call returns false or throws.
        /// </summary>
        static void SetSteamRate(ESteamNetworkingConfigValue key, int bytes)
        {
            bool ok;
            try { ok = SteamGameServerNetworkingUtils.SetConfigValue(key, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero, ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, ToPointer(bytes)); }
            catch (Exception) { ok = false; }
            if (!ok) { SteamNetworkingUtils.SetConfigValue(key, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero, ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, ToPointer(bytes)); }
        }

        /// <summary>
        /// Allocates 4 bytes of unmanaged memory holding the int, as SetConfigValue takes the value
        /// through a pointer.
        /// </summary>
        static IntPtr ToPointer(int value)
        {
            IntPtr p = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(p, value);
            return p;
        }

        // ----- High-ping sync --------------------------------------------

        /// <summary>
        /// Should this peer miss the current world-sync round: above HighPingMs it gets every other round,
        /// above twice that every fourth.
        /// </summary>
        public static bool SkipHighPing(long uid)
        {
            // Skipping is off when the threshold is 0 or less, and priority peers are always
            // served.
            if (HighPingMs == null || HighPingMs.Value <= 0f || IsPriorityPeer(uid)) { return false; } // Priority players never skip
            int ping;
            // A forced ping from ServerSimulation takes precedence over the measured one. A peer
            // with neither is never skipped.
            if (ServerSimulation.PingOverride.TryGetValue(uid, out int forced)) { ping = forced; }
            else if (ServerPerf.PeerRates.TryGetValue(uid, out ServerPerf.PeerRate r)) { ping = r.Ping; }
            else { return false; }
            if (ping < HighPingMs.Value) { return false; }
            // The per-peer round counter advances only while the ping stays at or above the
            // threshold.
            if (!RoundOf.TryGetValue(uid, out int n)) { n = 0; }
            RoundOf[uid] = ++n;
            // With a 250 ms threshold, a 300 ms ping gives divisor 2, so rounds 1 and 3 are
            // skipped and rounds 2 and 4 are sent. A ping of 500 ms or more gives divisor 4, so
            // only rounds 4, 8 and so on are sent.
            int divisor = ping >= HighPingMs.Value * 2f ? 4 : 2;
            bool skip = n % divisor != 0;
            if (skip) { ServerPerf.Get("lean.pingSkipped").Add(1); }
            return skip;
        }
        static readonly Dictionary<long, int> RoundOf = new Dictionary<long, int>();

        // ----- Compression off the main thread --------------------------

        sealed class Job
        {
            public ZRpc Rpc;
            public byte[] Raw;
            public byte[] Zipped;
        }

        /// <summary>
        /// ToZip feeds the single worker thread. Zipped carries finished jobs back to
        /// DrainCompressed.
        /// </summary>
        static readonly BlockingCollection<Job> ToZip = new BlockingCollection<Job>();
        static readonly ConcurrentQueue<Job> Zipped = new ConcurrentQueue<Job>();
        static Thread _worker;
        /// <summary>
        /// Raised when a job is queued and lowered when it is drained, so it counts both jobs
        /// waiting and jobs done but not yet sent.
        /// </summary>
        static int _pending;

        /// <summary>Round payloads handed to the worker but not yet sent.</summary>
        public static int Pending => Volatile.Read(ref _pending);
        const int MaxPending = 400;

        public static bool TryZipAsync(ZRpc rpc, byte[] raw)
        {
            // Returns false without queuing when the lever is off, the server is inactive or 400
            // jobs are outstanding, leaving the payload with the caller.
            if (CompressOffThread == null || !CompressOffThread.Value || !Active || Pending >= MaxPending) { return false; }
            // The background worker is created on the first queued job.
            if (_worker == null)
            {
                _worker = new Thread(ZipLoop) { IsBackground = true, Name = "ValheimMMO-compress" };
                _worker.Start();
            }
            Interlocked.Increment(ref _pending);
            ToZip.Add(new Job { Rpc = rpc, Raw = raw });
            return true;
        }

        /// <summary>
        /// Blocks waiting for jobs. A failed compression is still passed on, with Zipped null, so
        /// the drain still lowers the pending count.
        /// </summary>
        static void ZipLoop()
        {
            foreach (Job job in ToZip.GetConsumingEnumerable())
            {
                try { job.Zipped = Utils.Compress(job.Raw); }
                catch (Exception) { job.Zipped = null; }
                Zipped.Enqueue(job);
            }
        }

        static void DrainCompressed()
        {
            int sent = 0;
            var sw = Stopwatch.StartNew();
            // Empties everything finished so far. Pending is lowered before the null checks, so
            // dropped jobs are counted out too.
            while (Zipped.TryDequeue(out Job job))
            {
                Interlocked.Decrement(ref _pending);
                if (job.Zipped == null || job.Rpc == null) { continue; }
                // The uncompressed length is sent along with the compressed bytes.
                NetCompression.SendZipped(job.Rpc, job.Zipped, job.Raw.Length);
                sent++;
            }
            if (sent > 0)
            {
                ServerPerf.Add("lean.compressDrain", sw);
                ServerPerf.Get("lean.compressSent").Add(sent);
            }
        }
    }
}
