/*
 * Holds the server settings for player sailing races and turns course definitions from a JSON file
 * into buoy routes in the current world. LoadDefs fills Defs, Def looks a definition up by id, and
 * Get builds a Course on its first request and caches it in Built until Forget clears the cache.
 * Building needs the world generator and zone system, so a Get made before they exist returns null
 * without caching. Build probes rings of points around a camp for deep water. For each start that
 * is far enough from earlier ones, Route tries headings and leg scales through Chain, which checks
 * the depth along every leg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.World;

namespace ValheimMMO.Sailing;


public static class SailRaceCatalog
{
    /// <summary>
    /// These are all set by Bind and are null until it runs, which On treats as enabled.
    /// </summary>
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<bool> SecondRefund;
    public static ConfigEntry<string> BoatPrefab;
    public static ConfigEntry<float> BoatSpacing;
    public static ConfigEntry<float> BoatBack;
    public static ConfigEntry<float> HouseCut;
    public static ConfigEntry<float> LobbyMinutes;
    public static ConfigEntry<float> GatherSeconds;
    public static ConfigEntry<float> CountdownSeconds;
    public static ConfigEntry<float> StartRadius;
    public static ConfigEntry<float> BuoyRadius;
    public static ConfigEntry<float> FalseStartPenalty;
    public static ConfigEntry<float> SkipPenalty;
    public static ConfigEntry<float> HelmGrace;
    public static ConfigEntry<float> FinishGrace;
    public static ConfigEntry<float> SpeedCap;
    public static ConfigEntry<int> MinRacers;
    public static ConfigEntry<int> MaxRacers;
    public static ConfigEntry<int> SecondRefundMinRacers;
    public static ConfigEntry<long> MaxStake;

    /// <summary>
    /// Build stops trying new candidate starts once this many have been collected.
    /// </summary>
    private const int MaxStarts = 12;
    /// <summary>
    /// Least XZ distance in metres between two tried starts, so nearby ring points that would give
    /// nearly the same route are skipped.
    /// </summary>
    private const float StartSpread = 500f;

    /// <summary>
    /// Only entries with a non-empty id and at least two buoys are kept.
    /// </summary>
    public static readonly List<CourseDef> Defs = new List<CourseDef>();

    /// <summary>
    /// Keyed by course id. It also holds failed builds (Ready false), so a world without room for a
    /// course is not searched again until Forget.
    /// </summary>
    private static readonly Dictionary<string, Course> Built = new Dictionary<string, Course>();

    public static void Bind(ConfigFile config)
    {
        Enabled = ServerConfig.Bind(config, "SailRace", "Enabled", true,
            "Player vs player sailing races from a harbour master, with optional gold wagers");
        BoatPrefab = ServerConfig.Bind(config, "SailRace", "BoatPrefab", "Karve",
            "The ship every racer sails (Valheim's prefab name): the race builds one identical boat per racer");
        BoatSpacing = ServerConfig.Bind(config, "SailRace", "BoatSpacing", 20f,
            "Metres between two race boats on the start line (they sail through each other, but start well apart)");
        BoatBack = ServerConfig.Bind(config, "SailRace", "BoatBack", 25f,
            "Metres behind the start line the race boats are set");
        HouseCut = ServerConfig.Bind(config, "SailRace", "HouseCut", 0.05f,
            "Share of a wagered pot the harbour keeps (0.05 = 5%)");
        SecondRefund = ServerConfig.Bind(config, "SailRace", "SecondRefund", true,
            "With enough racers, second place gets their own stake back (the winner takes the rest)");
        SecondRefundMinRacers = ServerConfig.Bind(config, "SailRace", "SecondRefundMinRacers", 4,
            "Racers needed for second place to get their stake back");
        MinRacers = ServerConfig.Bind(config, "SailRace", "MinRacers", 2,
            "Racers needed to start a race with a wager (a race without one can be a solo time trial)");
        MaxRacers = ServerConfig.Bind(config, "SailRace", "MaxRacers", 8, "Racers in one race");
        MaxStake = ServerConfig.Bind(config, "SailRace", "MaxStake", 10000L,
            "The biggest wager per racer, in copper");
        LobbyMinutes = ServerConfig.Bind(config, "SailRace", "LobbyMinutes", 10f,
            "Minutes an opened race waits to be called to the line before it is cancelled and stakes are paid back");
        GatherSeconds = ServerConfig.Bind(config, "SailRace", "GatherSeconds", 120f,
            "Seconds racers have, once called, to arrive at the start and take the helm of their boat");
        CountdownSeconds = ServerConfig.Bind(config, "SailRace", "CountdownSeconds", 10f,
            "Seconds of countdown once every racer is on the line");
        StartRadius = ServerConfig.Bind(config, "SailRace", "StartRadius", 70f,
            "Metres around the start line a racer's boat must be in to be ready (leaving it during the countdown is a false start)");
        BuoyRadius = ServerConfig.Bind(config, "SailRace", "BuoyRadius", 30f,
            "Metres from a buoy that count as rounding it");
        FalseStartPenalty = ServerConfig.Bind(config, "SailRace", "FalseStartPenalty", 10f,
            "Seconds added to the time of a racer who leaves the line before the start");
        SkipPenalty = ServerConfig.Bind(config, "SailRace", "SkipPenalty", 15f,
            "Seconds added each time a racer sails through a buoy that is not their next");
        HelmGrace = ServerConfig.Bind(config, "SailRace", "HelmGrace", 15f,
            "Seconds a racer may be away from their ship's helm before they are out of the race");
        FinishGrace = ServerConfig.Bind(config, "SailRace", "FinishGrace", 120f,
            "Seconds the others have to finish after the first racer does (then they are out)");
        SpeedCap = ServerConfig.Bind(config, "SailRace", "SpeedCap", 60f,
            "A racer whose ship moves faster than this (m/s) between two checks is out of the race (a teleport)");
    }

    public static bool On
    {
        // A missing Enabled entry, before Bind runs, counts as on.
        get { return Enabled == null || Enabled.Value; }
    }

    private static string OverridePath
    {
        get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "sailcourses.json"); }
    }

    public static void LoadDefs()
    {
        // A non-empty Defs is the loaded flag, so when a file yields no valid course, or the read
        // fails, the file is read again on every call.
        if (Defs.Count > 0) return;
        try
        {
            string text = DataFiles.Text(OverridePath);
            // Null text, or JSON that deserializes to null, gives an empty Db and so no courses.
            Db db = text != null ? JsonConvert.DeserializeObject<Db>(text) ?? new Db() : new Db();
            Defs.AddRange(db.courses.Where(delegate(CourseDef c) { return !string.IsNullOrEmpty(c.id) && c.buoys >= 2; }));
        }
        catch (Exception e)
        {
            // A read or parse error is logged and leaves Defs empty, and the count below is still
            // logged.
            Plugin.Log.LogError("Sail races: could not read sailcourses.json: " + e.Message);
        }
        Plugin.Log.LogInfo(string.Format("Sail races: {0} courses defined", Defs.Count));
    }

    public static CourseDef Def(string id)
    {
        LoadDefs();
        // With duplicate ids the first one listed wins.
        return Defs.FirstOrDefault(delegate(CourseDef d) { return d.id == id; });
    }

    public static Course Get(string id)
    {
        CourseDef def = Def(id);
        if (def == null) return null;
        Course made;
        // A cached course is returned even if its build failed.
        if (Built.TryGetValue(id, out made)) return made;
        // Nothing is cached here, so a later call once the world exists will build the course.
        if (WorldGenerator.instance == null || ZoneSystem.instance == null) return null;
        made = Build(def);
        Built[id] = made;
        // Points[0] is the start, and the buoys follow it.
        if (made.Ready) Plugin.Log.LogInfo(string.Format(
            "Sail races: {0}: {1} buoys, {2:0} m, start {3:0}, {4:0}",
            def.name, made.Buoys, made.Length, made.Points[0].x, made.Points[0].z));
        else Plugin.Log.LogWarning("Sail races: " + def.name + " has no course in this world: " + made.Problem);
        return made;
    }

    public static List<Course> All()
    {
        LoadDefs();
        // Definitions whose Get returns null are dropped, but failed builds stay in the list, so
        // callers must check Ready.
        return Defs.Select(delegate(CourseDef d) { return Get(d.id); })
            .Where(delegate(Course c) { return c != null; }).ToList();
    }

    /// <summary>
    /// The next Get rebuilds each course against whatever world is then loaded.
    /// </summary>
    public static void Forget() { Built.Clear(); }

    /// The course: search rings round the course point for open water at least the course draught
    /// deep, and try a chain of buoys off each candidate start, easing the leg and the turns until
    /// one fits.
    private static Course Build(CourseDef d)
    {
        Course course = new Course { Def = d };
        Camps.Camp camp = Camps.Get(d.camp);
        // Without a known camp the search is centred on the world origin.
        Vector3 origin = camp != null ? camp.Position : Vector3.zero;
        string near = camp != null ? "the " + camp.Name : "the middle of the world";
        WorldGenerator gen = WorldGenerator.instance;
        float water = ZoneSystem.instance.m_waterLevel;
        // True when the terrain at x,z lies at least need metres below the water level.
        Func<float, float, float, bool> deep = delegate(float x, float z, float need)
        {
            return water - gen.GetHeight(x, z) >= need;
        };

        List<Vector3> starts = new List<Vector3>();
        bool water_found = false;
        // The rings grow by 60 m from minSearch to maxSearch. The loop ends early once MaxStarts
        // starts have been tried.
        for (float radius = d.minSearch; radius <= d.maxSearch && starts.Count < MaxStarts; radius += 60f)
        {
            // The points on a ring are about 60 m apart along its circumference, with at least 16
            // per ring. At radius 300, 2π·300/60 ≈ 31.4 rounds to 31 points.
            int count = Mathf.Max(16, Mathf.RoundToInt(2f * Mathf.PI * radius / 60f));
            for (int i = 0; i < count && starts.Count < MaxStarts; i++)
            {
                float angle = i * 2f * Mathf.PI / count;
                float x = origin.x + Mathf.Cos(angle) * radius;
                float z = origin.z + Mathf.Sin(angle) * radius;
                if (!deep(x, z, d.minDepth)) continue;
                bool room = true;
                // Eight probes 45 m out, at 45° steps, must also be deep, so the start has open
                // water all around it.
                for (int k = 0; k < 8 && room; k++)
                {
                    float a = k * Mathf.PI / 4f;
                    room = deep(x + Mathf.Cos(a) * 45f, z + Mathf.Sin(a) * 45f, d.minDepth);
                }
                if (!room) continue;
                // This is set before the spread check, so the problem text can tell "no open sea
                // at all" apart from "sea found but no route fits".
                water_found = true;
                Vector3 start = new Vector3(x, water, z);
                if (starts.Any(delegate(Vector3 s) { return Utils.DistanceXZ(s, start) < StartSpread; })) continue;
                starts.Add(start);

                // The first start that yields a route ends the search.
                List<Vector3> chain = Route(start, origin, d, deep);
                if (chain != null) { course.Points = chain; return course; }
            }
        }
        if (!water_found) course.Problem = "no open sea within " + d.maxSearch + " m of " + near;
        else course.Problem = "no stretch of water deep enough for " + d.buoys + " buoys near " + near;
        return course;
    }

    /// A search over headings and leg lengths at one start.
    private static List<Vector3> Route(Vector3 start, Vector3 origin, CourseDef d, Func<float, float, float, bool> deep)
    {
        // Atan2(x, z) gives a compass-style bearing where 0° points along +z, which matches the
        // sin/cos direction Chain uses.
        Vector3 outward = new Vector3(start.x - origin.x, 0f, start.z - origin.z);
        float bearing = Mathf.Atan2(outward.x, outward.z) * Mathf.Rad2Deg;
        // Full-length legs are tried first, then shorter ones, so the longest fitting course is
        // preferred.
        float[] scales = { 1f, 0.75f, 0.55f };
        foreach (float scale in scales)
            foreach (bool zigzag in new[] { false, true })
                foreach (int side in new[] { 1, -1 })
                    for (int i = 0; i < 24; i++)
                    {
                        // For i = 0 to 23 the offsets run 0, 0, +15, −15, +30, −30 … −165 degrees,
                        // fanning out from the bearing that points away from the origin.
                        float heading = bearing + ((i % 2 == 0 ? 1 : -1) * (i / 2) * 15f);
                        // side flips the turn direction, so each heading is tried both turning one
                        // way and the other.
                        List<Vector3> chain = Chain(start, heading, d.buoys, d.leg * scale, d.turn * side, zigzag, d.minDepth, deep);
                        if (chain != null) return chain;
                    }
        return null;
    }

    /// The water along each leg, a strip either side of it, and the water at and past each buoy
    /// must be deep enough.
    private static List<Vector3> Chain(Vector3 start, float heading, int buoys, float leg, float turn, bool zigzag,
        float depth, Func<float, float, float, bool> deep)
    {
        List<Vector3> points = new List<Vector3> { start };
        Vector3 last = start;
        for (int i = 1; i <= buoys; i++)
        {
            // A zigzag course uses heading on odd legs and heading+turn on even legs. Otherwise
            // the turn adds up with each leg: with turn 40, the legs head 0, 40 and 80 degrees off
            // heading.
            float course = zigzag ? heading + (i % 2 == 0 ? turn : 0f) : heading + turn * (i - 1);
            Vector3 dir = new Vector3(Mathf.Sin(course * Mathf.Deg2Rad), 0f, Mathf.Cos(course * Mathf.Deg2Rad));
            // A horizontal unit vector at right angles to dir, used for the strip checks on either
            // side of the leg.
            Vector3 side = new Vector3(dir.z, 0f, -dir.x);
            Vector3 buoy = last + dir * leg;
            // Samples every 12 m along the leg: the centre at full depth and 12 m to each side at
            // half depth. A leg shorter than 12 m gets no samples.
            for (float t = 12f; t <= leg; t += 12f)
            {
                Vector3 mid = last + dir * t;
                if (!deep(mid.x, mid.z, depth) ||
                    !deep(mid.x + side.x * 12f, mid.z + side.z * 12f, depth * 0.5f) ||
                    !deep(mid.x - side.x * 12f, mid.z - side.z * 12f, depth * 0.5f)) return null;
            }
            // The buoy must sit in full-depth water, with half depth 30 m beyond it, so boats have
            // room to round it.
            if (!deep(buoy.x, buoy.z, depth) ||
                !deep(buoy.x + dir.x * 30f, buoy.z + dir.z * 30f, depth * 0.5f)) return null;
            // Every buoy is placed at the start's height, which is the water level.
            points.Add(new Vector3(buoy.x, start.y, buoy.z));
            last = buoy;
        }
        return points;
    }

    /// <summary>
    /// The JSON has a top-level "courses" array, and a missing array leaves the list empty.
    /// </summary>
    private class Db { public List<CourseDef> courses = new List<CourseDef>(); }
}
