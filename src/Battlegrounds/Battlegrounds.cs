using UnityEngine;

namespace ValheimMMO.Battlegrounds
{
    /// <summary>The battlegrounds file: all the maps and every tunable,
    /// editable as text. Team 0 is the ravens and team 1 the wolves.</summary>
    public class BgDb
    {
        public int minLevel = 20;
        public System.Collections.Generic.List<BracketDef> brackets = new System.Collections.Generic.List<BracketDef>();
        public System.Collections.Generic.List<TeamDef>    teams    = new System.Collections.Generic.List<TeamDef>();
        public HonorDef   honor = new HonorDef();
        public System.Collections.Generic.List<BgMapDef> maps = new System.Collections.Generic.List<BgMapDef>();
    }

    public class BracketDef
    {
        public int    min = 30;
        public int    max = 39;
        public string Label => min == max ? min.ToString() : $"{min}-{max}";
        /// <summary>
        /// Both ends count: a 30-39 bracket holds 30 and 39. Label shows a single number when min
        /// equals max.
        /// </summary>
        public bool   Has(int level) => level >= min && level <= max;
    }

    public class TeamDef
    {
        public string      name    = "Team";
        public string      color   = "#ffffff";
        public string      torch   = "piece_groundtorch";
        public string      brazier = "piece_brazierfloor01";
        public string      cloth   = "piece_cloth_hanging_door";
        public string      carving = ""; // empty = none
        /// <summary>
        /// Falls back to white when color is not a parsable HTML colour string.
        /// </summary>
        public UnityEngine.Color Color => UnityEngine.ColorUtility.TryParseHtmlString(color, out var c) ? c : UnityEngine.Color.white;
    }

    public class HonorDef
    {
        public int   kill           = 10;
        public float killRange      = 40f;
        public float killRepeatCut  = 0.25f;
        public int   win            = 80;
        public int   loss           = 25;
        public int   draw           = 40;
        public int   ctfCapture     = 30;    // for the carrier
        public int   ctfCaptureTeam = 15;    // for each of his team
        public int   ctfReturn      = 6;     // for the one who takes their flag home
        public int   controlAssault = 15;    // for taking a point
        public int   controlResourceEvery = 300;
        public int   controlResource = 10;
    }

    // ---------------------------------- maps

    public class AnchorDef
    {
        public float x, z;
    }

    /// <summary>A start room.</summary>
    public class AreaDef
    {
        public float x, z, w = 10, d = 10;   // centre; full width and depth
        /// <summary>
        /// w and d are full sizes, so the test uses half of each, and edges count as inside. A room
        /// at (0,-80) with w 10 spans x from -5 to 5.
        /// </summary>
        public bool Contains(float lx, float lz, float margin = 0) =>
            UnityEngine.Mathf.Abs(lx - x) <= w / 2 + margin && UnityEngine.Mathf.Abs(lz - z) <= d / 2 + margin;
    }

    public class PointXZ
    {
        public float x, z, y, yaw;
        /// <summary>
        /// The fields are stored as x, z, y, but the vector is built in Unity's (x, y, z) order.
        /// </summary>
        public UnityEngine.Vector3 V => new UnityEngine.Vector3(x, y, z);
    }

    public class BaseDef
    {
        public AreaDef  start = new AreaDef();
        public System.Collections.Generic.List<PointXZ> spawns = new System.Collections.Generic.List<PointXZ>();
        public PointXZ  graveyard = new PointXZ();
        public System.Collections.Generic.List<WallDef> gates = new System.Collections.Generic.List<WallDef>();
    }

    public class FlagDef
    {
        public float x, z, y; // y is the ground level it stands on
    }

    public class ControlPointDef
    {
        public string id, name;
        public float  x, z, y, radius = 8;                               // where it stands and how close counts
        public PointXZ graveyard = new PointXZ();
    }

    // ---------------------------------- terrain

    /// <summary>The arena's ground: a heightfield built from shapes and
    /// noise, with a skirt rising at the edges, plus paint and biome
    /// patches drawn over it.</summary>
    public class TerrainDef
    {
        public float cell = 2.5f;
        [Newtonsoft.Json.JsonIgnore] public float HalfW, HalfD;
        public float skirt = 80, noise = 0.8f, noiseScale = 36;
        public float rim = 14, rimIn = 18;
        public float skirtRise = 30;
        public float skirtNoise = 6;
        public string biome = "Meadows", highBiome = "Mountain";
        public float highAbove = 999;
        public System.Collections.Generic.List<TerrainShape>  shapes = new System.Collections.Generic.List<TerrainShape>();
        public System.Collections.Generic.List<TerrainPaint>  paint = new System.Collections.Generic.List<TerrainPaint>();
        public System.Collections.Generic.List<TerrainPaint>  biomes = new System.Collections.Generic.List<TerrainPaint>();
    }

    /// <summary>One landform of the terrain, of the given kind, with a
    /// radius, size, height and blended edges.</summary>
    public class TerrainShape
    {
        public string kind = "hill";
        public float x, z, x2, z2, r = 10, w, d;
        public float h = 2, blend = 8;
        public float y = float.NaN;
        public float yaw;
        public bool mirror;
    }

    /// <summary>A patch of texture over radius r at (x,z), fading over
    /// `soft`, or along the points of `pts`.</summary>
    public class TerrainPaint
    {
        public string paint = "dirt";
        public float x, z, r, w = 3, d, soft = 1.5f, yaw, strength = 1;
        public bool mirror;
        public System.Collections.Generic.List<float[]> pts;
    }

    // ---------------------------------- pieces

    /// <summary>A solid box. `unit` is the collider grid and `tile` the
    /// texture tiling.</summary>
    public class BlockDef
    {
        public float x, z, w = 4, d = 4, h = 2;
        public float y     = float.NaN; // local floor level; NaN = from the ground
        public bool  mirror;
        public string side = "stone_wall_4x2";
        public string top  = "stone_floor_2x2";
        public float unit = 1, tile = 4;
    }

    /// <summary>A wedge you can walk up: foot at the origin, climbing
    /// along `dir`.</summary>
    public class RampDef
    {
        public float x, z, w = 4, len = 10, h = 2;   // width; length; lift
        public float y    = float.NaN;   // ground level at the foot
        public bool  mirror;
        public string dir = "n";
        public string piece = "stone_floor_2x2";
        public float tile = 4;
    }

    /// <summary>A thin wall between two points.</summary>
    public class WallDef
    {
        public float x1, z1, x2, z2;
        public float h = 4, thick = 0.6f, unit = 1;
        public float y = float.NaN;  // NaN = from the ground along the wall
        public bool mirror;
        public string piece = "stone_wall_4x2";
    }

    /// <summary>A decorative prefab: x,z,y position (y above the ground),
    /// yaw its facing, scale, `team` 0/1 for the team's own pieces.</summary>
    public class PropDef
    {
        public string p;        // prefab, or a team pin starting with '$'
        public float x, z, y, yaw;
        public float scale = 1, size;
        public int   team = -1;
        public bool  solid, pivot, ground = true, mirror;
        public float sink;
        public string light;
        public float lightRange = 10, lightIntensity = 1.2f;
    }

    /// <summary>A point light in the arena (y is above the ground there).</summary>
    public class LightDef
    {
        public float x, z, y = 6, range = 30, intensity = 1;
        public bool  mirror;
        public string color = "#ffd8a8";
    }

    /// <summary>One battleground: its own shape, scoring and tuning, built
    /// as several copies side by side from its anchor.</summary>
    public class BgMapDef
    {
        public string id, name;
        public string kind = "ctf";                       // "ctf" or "control"
        public bool Ctf => kind == "ctf";
        public bool Control => kind == "control";
        public string KindName => Ctf ? "Capture the Flag" : "Control points";
        public string description = "";
        public bool enabled = true;
        public int teamSize = 10;
        public int minPerSide = 3;
        public float timeLimit = 1200, prepSeconds = 60, respawnSeconds = 18, endSeconds = 25;
        public int scoreToWin = 3;        // ctf captures

        public AnchorDef anchor = new AnchorDef();
        public int copies = 3;            // at anchor.x + i * copySpacing
        public float copySpacing = 1000;
        public float height = 3600;
        public float width = 100, depth = 200;
        public float HalfW => width / 2;
        public float HalfD => depth / 2;
        public float dayTime = 0.42f;
        public string environment = "Clear";
        public float lightRange = 50;
        public float shadowRange = 15;

        public FloorDef floor = new FloorDef();
        public BoundaryDef boundary = new BoundaryDef();
        public System.Collections.Generic.List<BlockDef>   blocks   = new System.Collections.Generic.List<BlockDef>();
        public System.Collections.Generic.List<RampDef>    ramps    = new System.Collections.Generic.List<RampDef>();
        public System.Collections.Generic.List<WallDef>    walls    = new System.Collections.Generic.List<WallDef>();
        public System.Collections.Generic.List<PropDef>    props    = new System.Collections.Generic.List<PropDef>();
        public System.Collections.Generic.List<LightDef>   lights   = new System.Collections.Generic.List<LightDef>();
        public System.Collections.Generic.List<BaseDef>    bases    = new System.Collections.Generic.List<BaseDef>();
        public System.Collections.Generic.List<FlagDef>    flags    = new System.Collections.Generic.List<FlagDef>();
        public TerrainDef  terrain;                                // the arena's ground

        // the flag (Capture the Flag)
        public float touchRadius = 2.5f, captureRadius = 4f;
        public float dropReturnSeconds = 10;
        public float carrierSpeed = 0.85f;
        public float debuffAfter = 120, debuffEvery = 60, debuffPct = 0.25f;
        public int debuffMax = 5;

        // control points (Control)
        public System.Collections.Generic.List<ControlPointDef> points = new System.Collections.Generic.List<ControlPointDef>();
        public float captureSeconds = 8, tickSeconds = 2;
        public System.Collections.Generic.List<int> resourcesPerTick = new System.Collections.Generic.List<int> { 0, 1, 2, 4, 7, 15 }; // per team, by how many their side holds
    }

    public class FloorDef { public string piece = "stone_floor_2x2"; public float tile = 10; }
    public class BoundaryDef { public string piece = "stone_wall_4x2"; public float height = 4, unit = 2; }

    /// <summary>The live battleground definitions and the helpers that
    /// place maps and their copies in the world.</summary>
    public static class BgDefs
    {
        /// <summary>
        /// Only enabled maps are listed. Get below also finds disabled ones and matches the id
        /// without regard to case.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<BgMapDef> Maps => System.Linq.Enumerable.Where(Db.maps, m => m.enabled);

        public static BgMapDef Get(string id) => System.Linq.Enumerable.FirstOrDefault(Db.maps,
            m => string.Equals(m.id, id, System.StringComparison.OrdinalIgnoreCase));

        public static BgDb Db = new BgDb();  // the live battlegrounds file
        public static readonly System.Collections.Generic.List<string> Problems = new System.Collections.Generic.List<string>();
        public static string LoadedFrom = ""; // which file the Db was read from

        public static TeamDef Team(int t)
        {
            // Any index without a team gets a fresh default: 0 takes the ravens' name and colour,
            // every other index the wolves'. Changes made to that fallback are not kept.
            if (Db.teams.Count <= t || t < 0)
                return new TeamDef { name = t == 0 ? "Ravens" : "Wolves", color = t == 0 ? "#5aa8ff" : "#ff5a3c" };
            return Db.teams[t];
        }
        public static string TeamName(int t) => Team(t).name;
        public static string Tinted(int t, string text) => "<color=" + Team(t).color + ">" + text + "</color>";
        /// <summary>
        /// The first bracket in file order that holds the level wins; the result is null when none
        /// does.
        /// </summary>
        public static BracketDef BracketFor(int level) => System.Linq.Enumerable.FirstOrDefault(Db.brackets, b => b.Has(level));

        /// <summary>Read the battlegrounds file from `overridePath` when it
        /// exists, otherwise the one built into the assembly.</summary>
        public static void Load(string overridePath)
        {
            // On any exception in reading, parsing, expanding or checking, Db is reset to empty
            // and LoadedFrom is left as it was. When no built-in resource exists the method
            // returns before touching Db, which keeps its previous maps.
            try
            {
                string json, from;
                if (!string.IsNullOrEmpty(overridePath) && System.IO.File.Exists(overridePath))
                {
                    json = System.IO.File.ReadAllText(overridePath);
                    from = overridePath;
                }
                else
                {
                    using (var stream = typeof(BgDefs).Assembly.GetManifestResourceStream("ValheimMMO.battlegrounds.json"))
                    {
                        if (stream == null)
                        {
                            Plugin.Log.LogWarning("Battlegrounds: no battlegrounds.json built in");
                            return;
                        }
                        using (var reader = new System.IO.StreamReader(stream))
                            json = reader.ReadToEnd();
                    }
                    from = "built in";
                }
                // Deserializing empty or "null" text yields null, which becomes an empty Db.
                Db = Newtonsoft.Json.JsonConvert.DeserializeObject<BgDb>(json) ?? new BgDb();
                foreach (var m in Db.maps) Expand(m);
                LoadedFrom = from;
                // Problems is rebuilt on every load that gets this far. The issues are logged but
                // do not stop the maps from loading.
                Problems.Clear();
                Problems.AddRange(Check());
                foreach (var p in Problems) Plugin.Log.LogError("Battlegrounds: " + p);
                Plugin.Log.LogInfo($"Battlegrounds: {Db.maps.Count} maps loaded ({from}): " + string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(Db.maps, m => m.name))));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Battlegrounds: could not read battlegrounds.json: " + e.Message);
                Db = new BgDb();
            }
        }

        /// <summary>Every piece marked `mirror` gets its mirror image through
        /// the arena's centre (local 0,0); then the terrain is expanded and
        /// everything is set onto the ground.</summary>
        static void Expand(BgMapDef m)
        {
            // Each list is copied before the loop, so adding the mirrored pieces does not change
            // the list being enumerated and the new pieces are not mirrored again. Mirroring is a
            // half turn about local (0,0): (x,z) becomes (-x,-z). The mirrors must be made before
            // Ground below. The copies keep y as read (NaN or relative), so each one is levelled
            // at its own spot.
            foreach (var b in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(m.blocks, b => b.mirror)))
                m.blocks.Add(new BlockDef { x = -b.x, z = -b.z, y = b.y, w = b.w, d = b.d, h = b.h, side = b.side, top = b.top, unit = b.unit, tile = b.tile });
            // Ramps keep their heading relative to the arena by flipping dir: Opposite turns n and
            // s into each other, and e and w likewise.
            foreach (var r in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(m.ramps, r => r.mirror)))
                m.ramps.Add(new RampDef { x = -r.x, z = -r.z, y = r.y, w = r.w, len = r.len, h = r.h, dir = Opposite(r.dir), piece = r.piece, tile = r.tile });
            foreach (var w in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(m.walls, w => w.mirror)))
                m.walls.Add(new WallDef { x1 = -w.x1, z1 = -w.z1, x2 = -w.x2, z2 = -w.z2, y = w.y, h = w.h, thick = w.thick, unit = w.unit, piece = w.piece });
            // Under the half turn a prop faces the other way and belongs to the other side. A prop
            // at (10,-30), yaw 45, team 0 becomes (-10,30), yaw 225, team 1. Team -1 (shared)
            // stays -1.
            foreach (var p in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(m.props, p => p.mirror)))
                m.props.Add(new PropDef { p = p.p, x = -p.x, z = -p.z, y = p.y, yaw = p.yaw + 180f, scale = p.scale, size = p.size,
                    team = p.team < 0 ? -1 : 1 - p.team, solid = p.solid, pivot = p.pivot, ground = p.ground, sink = p.sink,
                    light = p.light, lightRange = p.lightRange, lightIntensity = p.lightIntensity });
            foreach (var l in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(m.lights, l => l.mirror)))
                m.lights.Add(new LightDef { x = -l.x, z = -l.z, y = l.y, range = l.range, intensity = l.intensity, color = l.color });
            // After this no piece carries mirror, so a second pass would add nothing.
            foreach (var b in m.blocks) b.mirror = false;
            foreach (var r in m.ramps) r.mirror = false;
            foreach (var w in m.walls) w.mirror = false;
            foreach (var p in m.props) p.mirror = false;
            foreach (var l in m.lights) l.mirror = false;
            // Without terrain nothing is grounded: NaN floor levels stay NaN and y values stay as
            // written. The terrain must be expanded before Ground, because Ground samples its
            // heights.
            if (m.terrain != null)
            {
                BgTerrain.Expand(m);
                Ground(m);
            }
        }

        /// <summary>Sets the floor levels left unset from the terrain, sunk a
        /// little so nothing floats, and lifts props, lights, flags, spawns
        /// and points onto the ground.</summary>
        static void Ground(BgMapDef m)
        {
            var t = m.terrain;
            float G(float gx, float gz) => BgTerrain.Height(t, gx, gz);
            foreach (var b in m.blocks)
                if (float.IsNaN(b.y))
                {
                    // The box is sunk 0.3 below the lowest ground under its footprint and made
                    // taller by the rise across it, so its top stays h above the highest corner.
                    // With floor 2, hi 3.5 and h 2: y = 1.7, h = 3.8, top at 5.5.
                    BgTerrain.Range(t, b.x - b.w / 2, b.z - b.d / 2, b.x + b.w / 2, b.z + b.d / 2, out float floor, out float hi);
                    b.y = floor - 0.3f;
                    b.h += (hi - floor) + 0.3f;                // a higher corner stays buried under the ground
                }
            foreach (var w in System.Linq.Enumerable.Concat(m.walls, System.Linq.Enumerable.SelectMany(m.bases, b => b.gates)))
                if (float.IsNaN(w.y))
                {
                    // Gates are levelled together with the walls. The ground is sampled along the
                    // line between the two end points, not over a footprint.
                    BgTerrain.LineRange(t, w.x1, w.z1, w.x2, w.z2, out float lo, out float hi);
                    w.y = lo - 0.3f;
                    w.h += (hi - lo) + 0.3f;   // base sunk under the low point, top reaches over the high point
                }
            foreach (var r in m.ramps)
                if (float.IsNaN(r.y))
                {
                    // The ground is sampled at the foot, half a length behind (x,z) against dir.
                    // With dir "e", len 10 at (0,0), along is (1,0,0) and the sample is taken at
                    // (-5,0).
                    Vector3 along = Quaternion.Euler(0, DirYaw(r.dir), 0) * Vector3.forward;
                    r.y = G(r.x - along.x * r.len / 2, r.z - along.z * r.len / 2) - 0.15f; // sunk a touch, no float at the foot
                }
            // From here on y is a local height instead of a height above the ground. This runs
            // once per load; running it again would add the ground twice.
            foreach (var p in m.props) p.y += G(p.x, p.z);
            foreach (var l in m.lights) l.y += G(l.x, l.z);
            foreach (var f in m.flags) f.y += G(f.x, f.z);
            foreach (var b in m.bases)
                foreach (var s in System.Linq.Enumerable.Concat(b.spawns, new[] { b.graveyard })) s.y += G(s.x, s.z);
            foreach (var p in m.points)
            {
                p.y += G(p.x, p.z);
                p.graveyard.y += G(p.graveyard.x, p.graveyard.z);
            }
        }

        // compass direction to yaw in degrees
        public static float DirYaw(string dir) => dir == "e" ? 90f : dir == "s" ? 180f : dir == "w" ? 270f : 0f;

        /// <summary>The level of the ground at a local point; 0 without terrain.</summary>
        public static float GroundAt(BgMapDef m, float x, float z)
        {
            return m.terrain == null ? 0f : BgTerrain.Height(m.terrain, x, z);
        }

        static string Opposite(string dir) => dir == "n" ? "s" : dir == "s" ? "n" : dir == "e" ? "w" : "e";

        /// <summary>Every way the data can break a match before it starts.</summary>
        public static System.Collections.Generic.List<string> Check()
        {
            var issues = new System.Collections.Generic.List<string>();
            if (Db.teams.Count != 2) issues.Add("there must be exactly two teams");
            if (Db.brackets.Count == 0) issues.Add("no level brackets");
            if (System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(Db.maps, m => m.id), System.StringComparer.OrdinalIgnoreCase)) != Db.maps.Count)
                issues.Add("map ids must be unique");
            foreach (var m in Db.maps)
            {
                if (string.IsNullOrEmpty(m.id) || m.id == "any") issues.Add(m.name + ": needs an id (not 'any')");
                if (!m.Ctf && !m.Control) issues.Add(m.id + ": kind must be ctf or control");
                if (m.bases.Count != 2) issues.Add(m.id + ": needs two bases");
                if (m.minPerSide < 1 || m.minPerSide > m.teamSize) issues.Add(m.id + ": minPerSide must be 1..teamSize");
                if (m.Ctf && m.flags.Count != 2) issues.Add(m.id + ": a flag map needs two flags");
                if (m.Control && m.points.Count == 0) issues.Add(m.id + ": a control map needs points");
                // The score per tick is indexed by how many points a side holds, from 0 up to all
                // of them, so 3 points need 4 values.
                if (m.Control && m.resourcesPerTick.Count < m.points.Count + 1) issues.Add($"{m.id}: resourcesPerTick needs {m.points.Count + 1} values (0..{m.points.Count} held)");
                if (m.height < 3050) issues.Add(m.id + ": arenas sit above 3000 m (where nobody can build)");
                // Copy i sits at anchor.x + i * copySpacing. Each copy's bounding circle must stay
                // within 9500 m of the world centre. A 100 by 200 arena has a radius of about
                // 111.8, so with anchor.x 8000 and spacing 1000, copy 3 at x 10000 fails.
                for (int i = 0; i < m.copies; i++)
                {
                    var o = Origin(m, i);
                    if (Mathf.Sqrt(o.x * o.x + o.z * o.z) + Radius(m) > 9500) issues.Add($"{m.id}: copy {i + 1} reaches past the world's edge");
                }
                foreach (var b in m.bases)
                {
                    if (b.spawns.Count == 0) issues.Add(m.id + ": a base without spawn points");
                    // at least a metre inside the play area
                    foreach (var s in System.Linq.Enumerable.Concat(b.spawns, new[] { b.graveyard }))
                        if (Mathf.Abs(s.x) > m.HalfW - 1f || Mathf.Abs(s.z) > m.HalfD - 1f)
                            issues.Add($"{m.id}: spawn/graveyard ({s.x}, {s.z}) is outside the arena");
                    // Spawns must lie inside their start room as well as inside the arena. The
                    // graveyard is held only to the arena's 1 m margin.
                    foreach (var s in b.spawns)
                        if (!b.start.Contains(s.x, s.z, 0)) issues.Add($"{m.id}: spawn ({s.x}, {s.z}) is outside its start room");
                }
                foreach (var f in m.flags)
                    if (Mathf.Abs(f.x) > m.HalfW - 1f || Mathf.Abs(f.z) > m.HalfD - 1f)
                        issues.Add($"{m.id}: flag ({f.x}, {f.z}) is outside the arena");
                foreach (var p in m.points)
                {
                    if (string.IsNullOrEmpty(p.id) || string.IsNullOrEmpty(p.name)) issues.Add(m.id + ": a point needs id and name");
                    if (Mathf.Abs(p.x) > m.HalfW - 1f || Mathf.Abs(p.z) > m.HalfD - 1f ||
                        Mathf.Abs(p.graveyard.x) > m.HalfW - 1f || Mathf.Abs(p.graveyard.z) > m.HalfD - 1f)
                        issues.Add(m.id + ": point " + p.id + " or its graveyard is outside the arena");
                }
            }
            // copies must stay at least 700 m apart
            var worlds = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Vector3>>();
            // Every copy of every map is compared with every other one. Disabled maps are
            // included, since this reads Db.maps rather than Maps.
            foreach (var m in Db.maps) for (int i = 0; i < m.copies; i++) worlds.Add(new System.Collections.Generic.KeyValuePair<string, Vector3>($"{m.id}#{i + 1}", Origin(m, i)));
            for (int i = 0; i < worlds.Count; i++) for (int j = i + 1; j < worlds.Count; j++)
                    if (Utils.DistanceXZ(worlds[i].Value, worlds[j].Value) < 700)
                        issues.Add(worlds[i].Key + " and " + worlds[j].Key + " are closer than 700 m");
            return issues;
        }

        /// <summary>
        /// Local and world axes are parallel; only the origin moves. Local (5,0,-20) in copy 1,
        /// with anchor (2000,-1500), spacing 1000 and height 3600, is world (3005,3600,-1520).
        /// </summary>
        public static Vector3 Origin(BgMapDef m, int copy) => new Vector3(m.anchor.x + copy * m.copySpacing, m.height, m.anchor.z);
        public static Vector3 ToWorld(BgMapDef m, int copy, float lx, float lz, float ly = 0) => Origin(m, copy) + new Vector3(lx, ly, lz);
        public static Vector3 ToWorld(BgMapDef m, int copy, Vector3 local) => Origin(m, copy) + local;
        public static Vector3 ToLocal(BgMapDef m, int copy, Vector3 world) => world - Origin(m, copy);

        /// <summary>Is `world` inside `copy` of `m`: within the play area plus
        /// `margin` metres on every side, and within its height band.</summary>
        public static bool Inside(BgMapDef m, int copy, Vector3 world, float margin = 2f)
        {
            var l = ToLocal(m, copy, world);
            // The height band is measured from the copy's origin: from 60 m below m.height to 80 m
            // above it, both ends excluded.
            return Mathf.Abs(l.x) <= m.HalfW + margin && Mathf.Abs(l.z) <= m.HalfD + margin && l.y > -60 && l.y < 80;
        }

        /// <summary>The first map copy whose footprint, widened by `margin`
        /// metres, holds the world point, ignoring height.</summary>
        public static bool FindXZ(Vector3 world, out BgMapDef map, out int copy, float margin = 20f)
        {
            // Searches all maps in file order, disabled ones included, and returns the first hit.
            foreach (var m in Db.maps)
                for (int i = 0; i < m.copies; i++)
                {
                    var l = ToLocal(m, i, world);
                    if (Mathf.Abs(l.x) <= m.HalfW + margin && Mathf.Abs(l.z) <= m.HalfD + margin) { map = m; copy = i; return true; }
                }
            map = null; copy = -1; return false;
        }

        public static bool Find(Vector3 world, out BgMapDef map, out int copy)
        {
            // Only the first copy found in XZ is tested for height. Its margin is cut to 2 m so
            // both checks use the same footprint.
            if (FindXZ(world, out map, out copy, 2f) && Inside(map, copy, world, 2f)) return true;
            map = null; copy = -1; return false;
        }

        /// <summary>Radius of the bounding circle, corner to center.</summary>
        public static float Radius(BgMapDef m) => Mathf.Sqrt(m.HalfW * m.HalfW + m.HalfD * m.HalfD);

        /// <summary>Every prefab a map would need ("a|b" is any of).</summary>
        public static System.Collections.Generic.IEnumerable<string> Prefabs(BgMapDef m)
        {
            yield return m.floor.piece;
            yield return m.boundary.piece;
            foreach (var b in m.blocks) { yield return b.side; yield return b.top; }
            foreach (var r in m.ramps) yield return r.piece;
            foreach (var w in System.Linq.Enumerable.Concat(m.walls, System.Linq.Enumerable.SelectMany(m.bases, b => b.gates))) yield return w.piece;
            foreach (var p in m.props) yield return PropPrefab(p);
            // This entry is always listed, whatever the map holds; each name in it is one
            // alternative.
            yield return "wood_pole_log_4|wood_pole_log|wood_pole2";
        }

        /// <summary>The prefab for a prop, with team pins resolved.</summary>
        public static string PropPrefab(PropDef p)
        {
            // Names that do not start with '$' pass through unchanged, null and empty ones
            // included.
            if (string.IsNullOrEmpty(p.p) || p.p[0] != '$') return p.p;
            // A shared prop (team -1) takes the first team's pieces.
            var t = Team(p.team < 0 ? 0 : p.team);
            switch (p.p)
            {
                case "$torch": return t.torch;
                case "$brazier": return t.brazier;
                case "$cloth": return t.cloth;
                case "$carving": return t.carving;
                // "$carving" yields an empty name when the team has no carving.
                default: return p.p.Substring(1); // an unknown pin reads as itself
            }
        }
    }
}
