/*
 * Holds the data that describes a raid's building and its encounters as plain public fields, whose
 * initial values act as defaults when the data leaves them out. VaultLayout sits at the top: it
 * places the vault through an anchor, names the prefabs and sizes for floor, walls, pillars,
 * lights, ceiling and sconces, and owns the rooms and gates. Each RoomDef carries its own decor
 * and daises. The remaining classes describe trash packs, mobs, bosses with their phases,
 * abilities and loot, and item sets, which RaidDef lists alongside the layout it inherits. The id
 * lookups and the prefab walk read these lists as they stand, with no indexing or caching.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimMMO.Raids
{
    // A shared template behind raids: the floor grid, the wall grid and the rooms.
    public class VaultLayout
    {
        public string id;
        public string name;
        /// <summary>
        /// The nested settings start as fresh objects, so PrefabChains can read the ceiling,
        /// pillars and sconces fields without null checks when the data omits those sections.
        /// </summary>
        public AnchorDef anchor = new AnchorDef();
        public float height = 3400f;
        public int copies = 2;
        public float copySpacing = 700f;
        public float tile = 4f;                     // floor cell size, each axis

        public float floorY;                        // floor surface height
        public string floorPiece = "Piece_grausten_floor_4x4";

        public float wallY;                         // wall base height
        public string wallPiece = "Piece_grausten_wall_4x2";
        public float wallWidth = 4f;                // one wall piece, along the wall
        public float wallHeight = 2f;               // one wall piece, upright
        /// <summary>
        /// With the defaults the wall stands wallRows × wallHeight = 2 × 2 = 4 units tall, well
        /// below roomHeight's 10 for grid walls.
        /// </summary>
        public int wallRows = 2;                    // how tall the wall is built
        /// <summary>
        /// The defaults make the opening two wall pieces wide: doorWidth 8 / wallWidth 4 = 2.
        /// </summary>
        public float doorWidth = 8f;                // the opening

        public string pillarPiece = "Piece_grausten_pillarbase_medium";
        public string lightPiece = "piece_brazierfloor01";
        /// <summary>
        /// At the default tile of 4, a spacing of 12 is three floor cells, the same step that
        /// pillars.every and sconces.every default to.
        /// </summary>
        public float lightEvery = 12f;

        public string gatePiece = "Piece_grausten_wall_4x2";
        public List<PieceDef> entrancePieces = new List<PieceDef>();
        public List<PieceDef> props = new List<PieceDef>();

        /// <summary>
        /// Height falls back to this value for any room whose own height is zero or negative.
        /// </summary>
        public float roomHeight = 10f;              // grid wall height
        public float doorHeight = 8f;               // grid gate height
        public bool floorFit;
        public bool wallFit;
        public float fineHeight = 4f;               // single-piece span
        public float upperScale = 2f;               // vertical stretch of single pieces
        public float gateTile = 0f;
        public CeilingDef ceiling = new CeilingDef();
        public PillarDef pillars = new PillarDef();
        public SconceDef sconces = new SconceDef();
        public string environment = "";
        public Dictionary<string, float> facing = new Dictionary<string, float>();
        public float lightRange = 40f;
        public float shadowRange = 14f;
        public PointDef entry = new PointDef();
        public List<PointDef> exits = new List<PointDef>();
        public float entranceRadius = 3f;
        public List<RoomDef> rooms = new List<RoomDef>();
        public List<GateDef> gates = new List<GateDef>();

        /// <summary>
        /// Does a linear search comparing ids by ordinal string equality. It returns the first room
        /// when an id is duplicated and null when none matches, so callers must check the result
        /// before use.
        /// </summary>
        public RoomDef Room(string roomId)
        {
            return rooms.FirstOrDefault(r => r.id == roomId);
        }

        // A room's own height, or the layout's roomHeight when it has none.
        public float Height(RoomDef room)
        {
            return room.height > 0 ? room.height : roomHeight;
        }

        // Every prefab the layout names, in order.
        public IEnumerable<string> PrefabChains()
        {
            // With the defaults several entries repeat: ceiling.piece matches floorPiece,
            // gatePiece matches wallPiece and pillars.shaft matches pillarPiece. The foot, head,
            // beam and sconce piece names are empty strings.
            string[] own = { floorPiece, wallPiece, pillarPiece, lightPiece, gatePiece,
                ceiling.piece, pillars.shaft, pillars.foot, pillars.head, pillars.beam, sconces.piece };
            foreach (string p in own)
                yield return p;
            foreach (PieceDef p in entrancePieces.Concat(props))
                yield return p.prefab;
            foreach (RoomDef room in rooms)
                foreach (DecorDef d in room.decor)
                    yield return d.prefab;
        }
    }

    public class AnchorDef
    {
        public float x;
        public float z;
        public string camp = "ashlands";
        public float side = 220f;
    }

    public class PointDef
    {
        public float x;
        public float z;
        public float yaw;
    }

    // One placed piece - a stair landing, a brazier.
    public class PieceDef
    {
        public string prefab;
        public float x;
        public float y;
        public float z;
        public float yaw;
        public float height;
    }

    public class CeilingDef
    {
        public string piece = "Piece_grausten_floor_4x4";
        public float scale = 2f;
        public bool flip = true;
    }

    public class PillarDef
    {
        public string shaft = "Piece_grausten_pillarbase_medium";  // stretched upright
        public string foot = "", head = "";         // blocks set at the ends
        public float scale = 1f;
        public float every = 12f;                   // three tiles
        public float minRoom = 16f;
        public float maxStretch = 2.5f;
        public string beam = "";                    // a bar stretched across the hall
        public float beamScale = 1f;
        public float beamMaxStretch = 4f;
        public float ribEvery = 8f;                 // two tiles
    }

    public class SconceDef
    {
        public string piece = "";
        public float every = 12f;
        public float y = 3.2f;
    }

    public class DecorDef
    {
        public string prefab;
        public string at = "floor";                // floor, ceiling, wall-north|south|east|west
        public string side;                         // the wall facing the room, for wall decor
        public float x;                             // room-local offsets
        public float y;
        public float z;
        public float yaw;
        public float pitch;
        public float roll;
        public float scale = 1f;
        public float height;
        public int count = 1;
        public float[] to;                          // a second room-local point - the piece stretches
        public float maxStretch;
        public bool solid;
        public bool panel;                          // a flat sheet
        public bool mirror;
        public bool mirrorZ;
        public float dx;
        public float dz;
        public string light;
        public float range = 10f;
        public float intensity = 1.5f;
    }

    public class RoomDef
    {
        public string id;
        public float x;
        public float z;
        public float w = 16f;
        public float d = 16f;
        public float height;                        // 0 = the raid's roomHeight
        public List<string> open = new List<string>();
        public float pillarEvery = -1f;
        public float sconceEvery = -1f;
        public string environment;
        public string kind;                         // what the room is for, e.g. "stand": a boss may stand in it
        /// <summary>
        /// Decor starts empty, so PrefabChains can walk a room even when the data gives it no
        /// decor.
        /// </summary>
        public List<DecorDef> decor = new List<DecorDef>();
        public List<DaisDef> daises = new List<DaisDef>();

        // Inside the room's footprint, widened by margin on each side.
        public bool Contains(float lx, float lz, float margin = 0)
        {
            return Mathf.Abs(lx - x) <= w * 0.5f + margin && Mathf.Abs(lz - z) <= d * 0.5f + margin;
        }
    }

    public class DaisDef
    {
        public float x;
        public float z;
        public float w = 8f;
        public float d = 8f;
        /// <summary>
        /// With the defaults the dais climbs tiers × rise = 3 × 0.4 = 1.2 units over tiers × run =
        /// 3 × 1.2 = 3.6 units of depth.
        /// </summary>
        public int tiers = 3;
        public float rise = 0.4f;                   // one tier's rise
        public float run = 1.2f;                    // one tier's depth
        public string ramp = "nsew";
        public List<DecorDef> decor = new List<DecorDef>();
    }

    // An opening in a room's wall.
    public class GateDef
    {
        public string id;
        public string room;
        public string side;
        public string closed;
        public string piece;
        public float tile = -1f;
    }

    public class PackDef
    {
        public string id;
        public string guards;
        public float x;
        public float z;
        public List<MobDef> mobs = new List<MobDef>();
    }

    public class MobDef
    {
        public string prefab;
        public int count = 1;
        public int level = 60;
        public string rank = "Normal";
        public float health = 60000f;
        public float damage = 1.5f;
        public float xpHealth;
    }

    public class BossDef
    {
        public string id;
        public string name;
        public string prefab;
        public string room;
        public float x;
        public float z;
        public float yaw;
        public float leash;
        public int level = 62;
        public float health = 3000000f;
        public float damage = 2f;
        public float scale = 1f;
        public float xpHealth = 20000f;
        public float enrageSeconds = 420f;
        public float enrageDamage = 3f;
        /// <summary>
        /// Each boss gets its own list from this initializer, so editing one boss's warnings does
        /// not change another's; the defaults hold 60, 30 and 10.
        /// </summary>
        public List<float> enrageWarn = new List<float> { 60, 30, 10 };
        public float wipeSeconds = 6f;
        public List<PhaseDef> phases = new List<PhaseDef>();
        public List<AbilityDef> abilities = new List<AbilityDef>();
        public LootDef loot = new LootDef();

        /// <summary>
        /// Follows the same lookup rule as Room: ordinal id match, the first entry on duplicates,
        /// and null when absent.
        /// </summary>
        public AbilityDef Ability(string abilityId)
        {
            return abilities.FirstOrDefault(a => a.id == abilityId);
        }
    }

    // One stage of a boss fight.
    public class PhaseDef
    {
        public float at = 1f;
        public string message;
        public float damage = 1f;
        public List<MobDef> adds = new List<MobDef>();
        public List<MobDef> waves = new List<MobDef>();
        public float waveEvery;
        public float waveFirst = 10f;
        public int maxWaves;
        public string waveMessage;
        public List<string> abilities = new List<string>();
    }

    public class AbilityDef
    {
        public string id;
        public string type;
        public string name;
        public int swapAt;
        public string fx;                           // an effect on the caster as it opens
        public float telegraph;                     // the warning before it opens, its length
        public string sfx;
        public float every = 30f;                   // its own timer
        public float first = 10f;
        public float amount = 150f;
        public string element = "fire";
        public float perStack = 0.15f;
        public float duration = 20f;
        public int targets = 2;
        public float delay = 6f;
        public float radius = 8f;
        public List<MobDef> adds = new List<MobDef>();
    }

    public class LootDef
    {
        public int items = 2;
        public int perPlayers = 10;
        public int itemLevel = 66;
        public float epicChance = 0.35f;
        public float setChance = 0.5f;
        public List<string> pool = new List<string>();
    }

    public class SetDef
    {
        public string id;
        public string name;
        public string role;
        public Dictionary<string, float> bonus2 = new Dictionary<string, float>();
        public Dictionary<string, float> bonus4 = new Dictionary<string, float>();
    }
}
