using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using BepInEx.Configuration;
using ValheimMMO.Core;

namespace ValheimMMO.Puzzles
{
    // One jumpable climb piece of a course, as read from puzzles.json.
    public class PuzzleElement
    {
        public string id;
        public string piece;        // the game's piece name (BlackMarble_Floor_4x2, ...)
        public string dir;          // the way the piece runs
        public string support;      // id of the element standing under this one, when it is raised
        public float x, z;          // the element's place along the climb
        public float top;           // the height of its walkable top
        public float yaw;           // its turn, in degrees
    }

    public class PuzzleReward
    {
        public long copper;         // copper coins
        public string item;         // Valheim item prefab name (optional)
        public int count = 1;
    }

    public class PuzzleDef
    {
        public string id;
        public string name;
        public string zone;         // the zone the course stands in: meadows | blackforest | swamp | mountain
        public string biome;
        public string hint;         // shown when the climb is discovered
        public string start;        // element id of the starting platform
        public string finish;       // element id of the cache platform
        /// <summary>
        /// Stops are numbered 0 for the start, then the checkpoints, then the finish. With 3
        /// checkpoints there are 5 stops and the finish is stop 4.
        /// </summary>
        [JsonIgnore] public int Stops { get { return checkpoints.Count + 2; } }   // start, checkpoints and finish
        public string near = "starter";
        public float minDist = 150;
        public float maxDist = 600;
        public float timeLimit = 420;   // seconds for one run
        public int difficulty = 1;
        public int throwers = -1;       // Greydwarfs beside it: -1 = default, 0 = none
        public List<string> checkpoints = new List<string>();
        public List<PuzzleElement> elements = new List<PuzzleElement>();
        public PuzzleReward reward = new PuzzleReward();
    }

    // The courses, read from puzzles.json, and the jump limits they must fit.
    public static class PuzzleCatalog
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> Rebuild;        // flip it to re-place the pieces and clear trees again
        public static ConfigEntry<bool> ClearVegetation;// the server removes trees, rocks, bushes inside a course
        public static ConfigEntry<bool> NoFallDamage;   // the climbs are high and retried often
        public static ConfigEntry<bool> Throwers;       // Greydwarfs on rocks throw harmless rocks at the running player (local)
        public static ConfigEntry<float> ThrowPush;     // how hard a thrown rock shoves the player (ApplyPushback force; Dash uses 300)
        public static ConfigEntry<float> ThrowInterval; // seconds between throws of one Greydwarf
        public static ConfigEntry<float> MaxStep;       // highest hop up, metres
        public static ConfigEntry<float> MaxGap;        // widest gap on level ground, metres
        public static ConfigEntry<float> GapPerRise;    // metres of gap a hop gives back per metre of rise
        public static ConfigEntry<float> MaxDrop;       // longest drop between two platforms of a course
        public static ConfigEntry<float> SpeedLimit;    // fastest sideways speed the server will credit, m/s
        public static ConfigEntry<float> TouchSlack;    // how far past a platform's edge still counts as on it (lag)
        public static ConfigEntry<float> MinLegSeconds; // fewest seconds between two checkpoints, however close they are

        // bumped whenever Rebuild changes, so every course builds its pieces again
        public static int Generation { get; private set; }

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "JumpPuzzles", "Enabled", true,
                "Jumping puzzles around the map: courses of platforms and beams up to a cache, with achievements and quests");
            Rebuild = ServerConfig.Bind(config, "JumpPuzzles", "Rebuild", false,
                "Change this value (flip it) to rebuild every course's pieces on all games and clear its trees again; the courses also repair themselves when pieces are missing");
            // Any change counts, either way, so the value itself means nothing; only Generation
            // moving does.
            Rebuild.SettingChanged += (s, e) => Generation++;
            ClearVegetation = ServerConfig.Bind(config, "JumpPuzzles", "ClearVegetation", true,
                "The server removes trees, rocks and bushes inside a course");
            NoFallDamage = ServerConfig.Bind(config, "JumpPuzzles", "NoFallDamage", true,
                "Falling off a course does not hurt (the climbs are tall, the retries many)");
            Throwers = ServerConfig.Bind(config, "JumpPuzzles", "Throwers", true,
                "Greydwarfs on rocks beside a course throw harmless rocks at you while you run it (they shove you, no damage; local to your game). Off: none. A course can also set \"throwers\": 0");
            ThrowPush = ServerConfig.Bind(config, "JumpPuzzles", "ThrowPush", 90f,
                "How hard a thrown rock shoves you (ApplyPushback force; the Ranger Dash uses 300). It can cost you a jump, never a life");
            ThrowInterval = ServerConfig.Bind(config, "JumpPuzzles", "ThrowInterval", 4.5f,
                "Seconds between throws of one Greydwarf (about, with some spread)");
            MaxStep = ServerConfig.Bind(config, "JumpPuzzles", "MaxStep", 1.0f,
                "Highest hop up the courses may ask of a jump, in metres (checked when a course is validated)");
            MaxGap = ServerConfig.Bind(config, "JumpPuzzles", "MaxGap", 3.4f,
                "Widest gap between two platforms on level ground a running jump must cross, in metres");
            GapPerRise = ServerConfig.Bind(config, "JumpPuzzles", "GapPerRise", 0.8f,
                "Every metre a hop rises takes this much off the widest gap");
            MaxDrop = ServerConfig.Bind(config, "JumpPuzzles", "MaxDrop", 3.0f,
                "Longest drop from one platform to the next on a course");
            SpeedLimit = ServerConfig.Bind(config, "JumpPuzzles", "SpeedLimit", 11f,
                "Fastest sideways speed (m/s over one second) a player may show during a climb; more ends the run (teleports, flying, mounts)");
            TouchSlack = ServerConfig.Bind(config, "JumpPuzzles", "TouchSlack", 0.9f,
                "How far past a platform's edge the server still counts you as standing on it (lag)");
            MinLegSeconds = ServerConfig.Bind(config, "JumpPuzzles", "MinLegSeconds", 0.6f,
                "Fewest seconds between two stops of a run, however close they are");
        }

        /// <summary>
        /// True before Bind has run, so the puzzles default to on.
        /// </summary>
        public static bool On { get { return Enabled == null || Enabled.Value; } }

        public static List<PuzzleDef> All = new List<PuzzleDef>();

        private class DefFile { public List<PuzzleDef> puzzles = new List<PuzzleDef>(); }

        public static void Load()
        {
            // A missing file reads as "{}" and a broken one is logged; either way the catalog is
            // left empty, never null.
            try { All = JsonConvert.DeserializeObject<DefFile>(DataFiles.Text(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "puzzles.json")) ?? "{}")?.puzzles ?? new List<PuzzleDef>(); }
            catch (System.Exception e) { Plugin.Log.LogError("Puzzles: could not read puzzles.json: " + e.Message); All = new List<PuzzleDef>(); }
            // A course whose start, finish or checkpoints are not among its elements is left out.
            foreach (var p in System.Linq.Enumerable.ToList(All))
            {
                // A course needs an id and at least two elements, and its start, finish and every
                // checkpoint must name one of them.
                if (string.IsNullOrEmpty(p.id) || p.elements.Count < 2 || System.Linq.Enumerable.All(p.elements, e => e.id != p.start)
                    || System.Linq.Enumerable.All(p.elements, e => e.id != p.finish)
                    || System.Linq.Enumerable.Any(p.checkpoints, c => System.Linq.Enumerable.All(p.elements, e => e.id != c)))
                { Plugin.Log.LogWarning("Puzzles: '" + p.id + "' is incomplete (start, finish and checkpoints must be elements); left out"); All.Remove(p); continue; }
            }
            Plugin.Log.LogInfo($"Loaded {All.Count} jumping puzzles");
        }

        /// <summary>
        /// Exact, case-sensitive match on the id; the first course wins when ids repeat.
        /// </summary>
        public static PuzzleDef Get(string id) { return System.Linq.Enumerable.FirstOrDefault(All, p => p.id == id); }

        public static System.Collections.Generic.IEnumerable<PuzzleDef> InZone(string zone)
        {
            return System.Linq.Enumerable.Where(All, p => p.zone == zone);
        }

        /// <summary>
        /// One entry per distinct zone among loaded courses, in the order first seen.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> Zones { get { return System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(All, p => p.zone)); } }

        public static string ZoneName(string zone)
        {
            switch (zone)
            {
                case "meadows": return "Meadows";
                case "blackforest": return "Black Forest";
                case "swamp": return "Swamp";
                case "mountain": return "Mountains";
                // An unknown zone is shown as written.
                default: return zone;
            }
        }

        // ---- the jump envelope the courses must fit ----

        public static bool HopOk(float gap, float rise, out string why)
        {
            why = null;
            // The 0.0001 m slack keeps a hop built exactly at the limit from failing on float
            // rounding. A negative rise is a drop and is checked against MaxDrop instead.
            if (rise > MaxStep.Value + 0.0001f) { why = string.Format("step up {0:0.00} m > {1:0.00}", rise, MaxStep.Value); return false; }
            if (-rise > MaxDrop.Value + 0.0001f) { why = string.Format("drop {0:0.00} m > {1:0.00}", -rise, MaxDrop.Value); return false; }
            float allowed = AllowedGap(rise);
            if (gap > allowed + 0.0001f) { why = string.Format("gap {0:0.00} m > {1:0.00} at a rise of {2:0.00}", gap, allowed, rise); return false; }
            return true;
        }

        /// <summary>
        /// Only rises shorten the gap; a drop is treated as level. With the defaults (3.4 m, 0.8
        /// per metre) a 1 m rise allows 2.6 m. Never less than 0.5 m: a 4 m rise gives 0.2, so 0.5.
        /// </summary>
        public static float AllowedGap(float rise) { return Mathf.Max(0.5f, MaxGap.Value - GapPerRise.Value * Mathf.Max(0f, rise)); }

        // What a jump really reaches, read from the game's player prefab and gravity just now.
        public static object Measure()
        {
            var player = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player")?.GetComponent<Player>() : null;
            // Without a player prefab the guesses are jump force 10, no forward push and run speed
            // 7.
            float force = player != null ? player.m_jumpForce : 10f;
            float sideways = player != null ? player.m_jumpForceForward : 0f;
            float run = player != null ? player.m_runSpeed : 7f;
            // At least 1, so the divisions below never divide by zero.
            float g = Mathf.Max(1f, Mathf.Abs(Physics.gravity.y));
            // Straight-up throw: height v²/2g and time in the air 2v/g. With force 10 and gravity
            // 9.81 that is 5.10 m and 2.04 s. At run speed 7 with no forward push that covers
            // 14.27 m across.
            float rise = force * force / (2f * g);
            float air = 2f * force / g;
            float across = (run + sideways) * air;        // running and jumping forward at once
            return new
            {
                measured = player != null,
                jumpForce = force,
                jumpForceForward = sideways,
                runSpeed = run,
                gravity = g,
                maxRise = Mathf.Round(rise * 100f) / 100f,
                airTime = Mathf.Round(air * 100f) / 100f,
                acrossAir = Mathf.Round(across * 100f) / 100f,
                allowedRise = MaxStep.Value,
                allowedAcross = MaxGap.Value,
                okRise = MaxStep.Value <= rise,
                okAcross = MaxGap.Value <= across * 0.85f     // some margin for jumping from a run, not standing
            };
        }
    }
}
