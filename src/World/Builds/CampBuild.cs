using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Territory;

namespace ValheimMMO.World.Builds
{
    /// <summary>One piece of a build, with the object it became once placed
    /// (<see cref="TerrainShaper"/>).</summary>
    public class PieceSpec
    {
        public string Prefab;
        public Vector3 Pos;
        public Quaternion Rot;
        public string Key, NotKey;
        public bool Open;
        public string Group;
        public bool Grounded;
        public float Lift;
        public bool Station;                 // a cooking or crafting station
        public int Level;
        /// <summary>
        /// Left out when the spec is serialized; these hold state of the placed object only.
        /// </summary>
        [NonSerialized] public GameObject Go;
        [NonSerialized] public bool Queued;
        /// <summary>Held by a capital project: its key is one the projects grant.</summary>
        [Newtonsoft.Json.JsonIgnore] public bool Owned => !string.IsNullOrEmpty(Key) && Key.Split('+').Any(ValheimMMO.Quests.CapitalProjectClient.IsKey);
    }

    /// <summary>One act on the ground: levelling, smoothing and painting, with the
    /// order it is done in.</summary>
    public class TerrainOp
    {
        public Vector3 Center;
        public bool Level;
        public bool Smooth;
        public float LevelRadius;
        public float SmoothRadius;
        public string Paint;
        public float PaintRadius;
        public int Order;
    }

    public class NpcSpot
    {
        public string Id, Role, Building;
        public int Index;
        public Vector3 Pos;
        public float Facing;
    }

    /// <summary>A building's rectangle footprint. Half-width runs along the building's
    /// own x and half-depth along z, after it has been turned by yaw and shifted by
    /// frontShift.</summary>
    public class Footprint
    {
        public string Id, Type;
        public Vector3 Center;
        public float Yaw, HalfWidth, HalfDepth;
        public float Level, FrontShift, Floor;
        public string Key, NotKey;

        /// <summary>
        /// FrontShift runs along the building's own z. Example: Yaw 90 and FrontShift 2 give Center
        /// + (2,0,0).
        /// </summary>
        public Vector3 RectCenter => Center + Quaternion.Euler(0f, Yaw, 0f) * new Vector3(0f, 0f, FrontShift);

        public bool Contains(Vector3 p, float margin = 0f)
        {
            // The point is turned back by -Yaw into the building's frame; edges count as inside
            // and margin widens every side.
            var d = Quaternion.Euler(0f, -Yaw, 0f) * (p - RectCenter);
            return Mathf.Abs(d.x) <= HalfWidth + margin && Mathf.Abs(d.z) <= HalfDepth + margin;
        }

        /// <summary>A circle that covers the rectangle, for old-shaped consumers.</summary>
        public float Radius => Mathf.Sqrt(HalfWidth * HalfWidth + HalfDepth * HalfDepth);
    }

    /// <summary>A camp/settlement built from its definition: the pieces, ground work,
    /// NPC spots and footprints it produced.</summary>
    public class CampBuild
    {
        public string CampId, PlanId, Theme;
        public Vector3 Origin;
        public float Radius, ClearRadius, KeepRadius;

        public readonly List<PieceSpec> Pieces = new();
        public readonly List<TerrainOp> Terrain = new();
        public readonly List<NpcSpot> Spots = new();
        public readonly List<Footprint> Footprints = new();
        public readonly List<string> Missing = new();
        public readonly List<string> Warnings = new();

        /// <summary>Shapes the site's ground.</summary>
        public TerrainShaper Shaper;
    }

    // ------------------------------------------------------------------ town plan

    /// <summary>What the kit reads back.</summary>
    public class TownPlan
    {
        public string id, theme, name;
        /// <summary>
        /// keepRadius stays 0 unless the plan sets it.
        /// </summary>
        public float radius = 30f, clearRadius = 32f, keepRadius;
        public PlazaDef plaza;
        public List<PlazaDef> squares = new();
        public PalisadeDef palisade;
        public List<StreetDef> streets = new();
        public List<BuildingDef> buildings = new();
        public List<PropDef> props = new();
        public List<SpotDef> npcs = new();
        public List<TraderSpotDef> traders = new();
    }

    /// <summary>A trading post's spot, its guards and the paths round it.</summary>
    public class TraderSpotDef
    {
        public float x, z, facing;
        public List<float[]> guards = new();
        public Dictionary<string, List<float[]>> paths = new();
    }

    public class PlazaDef
    {
        public float x, z, radius = 10f;
        public string paint;
        public int braziers;
        public string brazierKey;
    }

    public class PalisadeDef
    {
        public float radius = 28f;
        public string key;
        public string towersKey;
        public float towerEvery, stakes;
        public List<float> gates = new();
        public float gateWidth = 4f;
        public float sink = 0.4f;
        public float height = 4f;
    }

    public class StreetDef
    {
        public string paint;
        public float width = 4f;
        public float lampEvery;
        public bool deck;
        public string lampKey;
        public List<float[]> points = new();
    }

    public class BuildingDef
    {
        public string id, type, role, key, notKey, blueprint, theme;
        public float x, z, yaw;
        public float[] face;
        public int width = 4, depth = 4, pitch = 45, rows = 1, porch;
        /// <summary>
        /// Null means the plan left the setting out, which stays apart from an explicit false.
        /// </summary>
        public bool? floor, door, openDoor, windows, lamps, overhang;
        public string forgeKey, extraKey;
        public int plinth, stilts;
        public string unfinished;
        public List<string> benches = new();
        /// <summary>Sleeping places.</summary>
        public int beds;
        public int levels = 3;
    }

    public class PropDef
    {
        public string p, key, notKey, building;
        public float x, y, z, yaw;
        public bool open;
    }

    public class SpotDef
    {
        public string id, role, building;
        public int index;
        public float x, z, facing;
    }

    // ------------------------------------------------------------------ blueprint

    public class BlueprintFile
    {
        public string name, note;
        public List<BlueprintPiece> pieces = new();
    }

    /// <summary>A piece of a reusable part. What mode means:
    ///  pivot - p is the exact piece, at off/rot  (walls, openings - snap depends on it)
    ///  anchor - placed by its shape's base centre, read off the prefab by PieceShape
    ///  post   - a timber standing on x/y/z, len tall
    ///  beam   - laid between two points: off +/- dir * len/2
    ///  prop   - a model (prefab name in p) standing on off
    ///  slope  - rotates so the walk runs along dir
    ///  cap    - roof cap: off is the ridge, slope the rise per metre</summary>
    public class BlueprintPiece
    {
        public string p;
        public string mode;
        public string key, notKey;
        public float x, y, z, rx, ry, rz;
        public float slope, len;
        public bool open;
    }
}
