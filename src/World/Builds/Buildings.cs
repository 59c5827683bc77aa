/*
 * Turns a BuildingDef into pieces placed through a BuildKit, in local coordinates where x runs
 * across the width, z along the depth with +z as the entrance side, and y is up. Because one plan
 * cell is 2 m, a cell count doubles as the half-extent in metres. Draw lowercases the type and
 * derives the floor base from FloorTop, sets the kit's Outline from Extents only while drawing,
 * and lets DrawType hand the work to House, Keep or Tower, Yard, Site, Blueprints or
 * CampStructures. House builds every gabled type from a Gabled option set: plinth, floor, storeys
 * of walls, door, posts, belts, beams and porch, then GableRoof, Stilts, Interior and lamps. Piece
 * names come from the kit's Theme, k.T.
 */
using System;
using UnityEngine;

namespace ValheimMMO.World.Builds
{
    /// <summary>Procedural roofed buildings: gabled halls, houses, lean-to sheds and forges, stalls, stilted
    /// towers, stone keeps, walled yards and staked-out building sites. Geometry is expressed in plan cells
    /// (2 m) and placed through the kit.</summary>
    public static class Buildings
    {
        /// <summary>
        /// Base height for buildings with no raised floor, slightly below ground. Draw uses it when
        /// FloorTop is 0, and stalls, wooden towers and the keep's lamp use it directly.
        /// </summary>
        private const float Sunk = -0.05f;
        /// <summary>
        /// Extra height added to the eave of open-fronted buildings. House closes the matching gap
        /// on the back wall with half walls of this height.
        /// </summary>
        private const float OpenFrontLift = 1f;
        public const float StairYaw = 0f;
        /// <summary>
        /// Half-width of the door opening in metres, so the door spans x from -1 to 1. The quarter
        /// walls beside it, the split belt over it and the split porch beam all stop at ±DoorHalf.
        /// </summary>
        private const float DoorHalf = 1f;
        /// <summary>
        /// Rise from floor to eave below which the porch's front beam is split around the door gap
        /// instead of spanning the full width. A closed one-storey house (rise 2) gets the split
        /// beam. An open-fronted shed (rise 3) or any two-storey building gets one long beam.
        /// </summary>
        private const float PorchClearance = 3f;

        /// <summary>Floor-top height of a building — where the player stands inside.</summary>
        public static float FloorTop(BuildingDef b)
        {
            // A null type counts as a house. The comparison ignores case.
            string type = (b.type ?? "house").ToLowerInvariant();
            // A hall or house on a plinth or on stilts sits on its own raised floor.
            if (b.plinth > 0 && (type == "hall" || type == "house")) return b.plinth;
            // Returns the stilt height plus the 0.1 floor-tile offset. Only halls and houses get a
            // raised floor. Other types with stilts fall through to the rules below.
            if (b.stilts > 0 && (type == "hall" || type == "house")) return b.stilts + 0.1f;
            // Hall floor defaults on, house follows the open door, smithy/shed default off.
            if (type == "hall") return b.floor != false ? 0.1f : 0f;
            // An explicit floor value wins. When it is null, the floor exists only if openDoor is
            // true. For example, floor null and openDoor true gives 0.1, while openDoor null gives
            // 0.
            if (type == "house") return (b.floor ?? b.openDoor == true) ? 0.1f : 0f;
            // Sheds and smithies get a floor only when it is explicitly true.
            if (type == "smithy" || type == "shed") return b.floor == true ? 0.1f : 0f;
            // Stalls, towers, yards, sites, blueprints and camp structures report a floor top of
            // 0.
            return 0f;
        }

        /// <summary>
        /// Entry point for one building. The Outline is only valid for the duration of this call.
        /// </summary>
        public static void Draw(BuildKit k, BuildingDef b)
        {
            string type = (b.type ?? "house").ToLowerInvariant();
            // Raised buildings use their floor top. Other floored buildings use 0.1, which equals
            // FloorTop in those cases. Floorless ones sit at Sunk. Examples: a hall on a 2-layer
            // plinth gives y0 = 2, and a floorless shed gives -0.05. DrawType overrides the base
            // for stalls and ignores it for the types it does not pass it to.
            float y0 = FloorTop(b) > 0 ? (b.plinth > 0 || b.stilts > 0 ? FloorTop(b) : 0.1f) : Sunk;
            Extents(b, out float hw, out float hd, out float front);
            // Outline packs the footprint as (half-width, half-depth, half-depth plus the extra
            // front reach), so z is the distance from the centre to the furthest point on the
            // entrance side.
            k.Outline = new Vector3(hw, hd, hd + front);
            // The finally block clears Outline even when a generator throws, so the next building
            // never inherits this footprint.
            try { DrawType(k, b, type, y0); }
            finally { k.Outline = null; }
        }

        /// <summary>
        /// Expects type already lowercased, as Draw passes it. Each case maps BuildingDef fields
        /// onto generator options and fills in the type's defaults where a nullable field is unset.
        /// </summary>
        private static void DrawType(BuildKit k, BuildingDef b, string type, float y0)
        {
            switch (type)
            {
                // Hall defaults: 2 storeys when rows is below 1, door open, floor on.
                case "hall":
                    House(k, new Gabled
                    {
                        Width = Even(b.width), Depth = b.depth, Rows = b.rows < 1 ? 2 : b.rows, Pitch = b.pitch,
                        Porch = b.porch, OpenDoor = b.openDoor ?? true, Windows = b.windows ?? true,
                        Overhang = b.overhang ?? true, Floor = b.floor ?? true, Base = y0,
                    }, b);
                    break;
                // A house has at least one storey and a closed door by default. Its floor follows
                // the same openDoor rule as FloorTop, so the floor tiles and y0 agree.
                case "house":
                    House(k, new Gabled
                    {
                        Width = Even(b.width), Depth = b.depth, Rows = Mathf.Max(1, b.rows), Pitch = b.pitch,
                        Porch = b.porch, OpenDoor = b.openDoor ?? false, Windows = b.windows ?? true,
                        Overhang = b.overhang ?? true,
                        Floor = b.floor ?? (b.openDoor == true),
                        Base = y0,
                    }, b);
                    break;
                case "shed":
                // Pitch snaps to one of two values: 45 when the requested pitch is at least 40,
                // otherwise 26. The lack of a door plus OpenFront leaves the whole +z side open.
                case "smithy":
                    // Open-fronted lean-to with half-height side walls, plate beams and side posts.
                    House(k, new Gabled
                    {
                        Width = Even(b.width), Depth = b.depth, Rows = 1, Pitch = b.pitch >= 40 ? 45 : 26,
                        Floor = b.floor == true, Door = false, OpenFront = true, HalfSides = true, Beams = true,
                        SidePosts = true, Windows = false, Overhang = b.overhang ?? true, Base = y0,
                    }, b);
                    break;
                // Width is clamped to at least 2 before Even, and depth to at least 1. Base is
                // forced to Sunk whatever y0 is, matching FloorTop's 0 for stalls.
                case "stall":
                    // Open awning on the ground: no side walls, a low back wall, plate beams under the roof.
                    House(k, new Gabled
                    {
                        Width = Even(Mathf.Max(2, b.width)), Depth = Mathf.Max(1, b.depth), Rows = 1, Pitch = 26,
                        Floor = false, Door = false, OpenFront = true, NoSides = true, LowBack = true,
                        Beams = true, Windows = false, Overhang = false, Base = Sunk,
                    }, b);
                    break;
                case "tower":
                    // Levels default to 3 when the def gives fewer than 1. A stone theme builds a
                    // Keep and any other theme a wooden Tower. Both always occupy the fixed 4 m by
                    // 4 m square Extents reports.
                    if (k.T.Stone) Keep(k, b.levels < 1 ? 3 : b.levels, b);
                    else Tower(k, b.levels < 1 ? 3 : b.levels, b);
                    break;
                case "yard":
                    Yard(k, b);
                    break;
                case "site":
                    // Unfinished stage: foundation slab + corner posts on the building's footprint.
                    Site(k, Even(b.width), b.depth);
                    break;
                case "blueprint":
                    // A described shape of blueprint parts.
                    Blueprints.Draw(k, b.blueprint);
                    break;
                case "tent": case "work": case "leanto": case "trophy": case "windbreak": case "stockade":
                    CampStructures.Draw(k, b, type);
                    break;
                default:
                    // An unrecognised type draws nothing and only logs a warning with the raw type
                    // and id.
                    Plugin.Log.LogWarning($"Builds: unknown building type '{b.type}' ({b.id})");
                    break;
            }
        }

        /// <summary>Plan footprint for conflict checks: halfW/halfD are the body's half extents from center; frontExtra
        /// is extra depth on the entry side (porch, plinth stair or stilt stair).</summary>
        public static void Extents(BuildingDef b, out float halfWidth, out float halfDepth, out float frontExtra)
        {
            string type = (b.type ?? "house").ToLowerInvariant();
            // Only the default (hall, house, shed, smithy and other gabled) branch sets a front
            // extension. Every other type reports 0.
            frontExtra = 0f;
            switch (type)
            {
                case "tower":
                    // Matches the tower and keep frames, which stand on corners at ±2 m.
                    halfWidth = halfDepth = 2f; break;
                case "yard":
                    // Yard width and depth are already half-extents in metres, the same values
                    // Yard uses for its fence lines.
                    halfWidth = b.width; halfDepth = b.depth; break;
                case "blueprint":
                    Blueprints.Extents(b.blueprint, out halfWidth, out halfDepth); break;
                case "stall":
                    // Mirrors the stall clamps in DrawType. Even already returns at least 2.
                    halfWidth = Mathf.Max(2, Even(b.width)); halfDepth = Mathf.Max(1, b.depth); break;
                case "tent": case "work": case "leanto": case "trophy": case "windbreak": case "stockade":
                    CampStructures.Extents(b, type, out halfWidth, out halfDepth); break;
                default:
                    // The porch adds 2 m of front reach per porch cell.
                    halfWidth = Even(b.width); halfDepth = b.depth; frontExtra = b.porch * 2f;
                    if (b.plinth > 0 && (type == "hall" || type == "house"))
                    {
                        // The plinth slabs overhang the body and the stair runs out in front.
                        halfWidth += 2f;
                        halfDepth += 2f;
                        // Worked example with hd = 4, porch 0 and plinth 2: the slabs end at z =
                        // 6, and the steps are centred at 7 and 9, reaching z = 10. With halfDepth
                        // now 6, frontExtra is 2 + 4 - 2 = 4, and 6 + 4 = 10. The break skips the
                        // stilt rule, since a plinth excludes stilts.
                        frontExtra = Mathf.Max(1, b.porch) * 2f + b.plinth * 2f - 2f;
                        break;
                    }
                    if (b.stilts > 0 && (type == "hall" || type == "house"))
                        frontExtra += b.stilts * 2f;
                    break;
            }
        }

        /// <summary>Footprint width the generators actually lay: always even, at least two cells.</summary>
        public static int Even(int cells) => Mathf.Max(2, cells + (cells & 1));

        /// <summary>Shared house/hall builder: floor, walls per storey, door, posts, belts, beams, porch, roof,
        /// interior and entry lamps.</summary>
        public static void House(BuildKit k, Gabled s, BuildingDef def)
        {
            Theme t = k.T;
            float hw = s.Width;
            float hd = s.Depth;
            float y0 = s.Base;
            // Each storey (row) is 2 m tall.
            float storey = 2f;
            float lift = s.OpenFront ? OpenFrontLift : 0f;
            // Eave height above the base. Examples: a two-row house on base 0.1 reaches 4.1, and a
            // one-row shed on Sunk plus the 1 m lift reaches 2.95.
            float eave = y0 + s.Rows * storey + lift;
            // Index of the bay just right of centre. Even keeps Width even, so bays door-1 and
            // door span x from -2 to 0 and 0 to 2, centring the door on x = 0. An odd Width would
            // shift the door opening off the middle bays.
            int door = s.Width / 2;
            bool closedFront = !s.OpenFront;

            // ---- plinth with stairs out front ----
            int plinth = def != null && def.plinth > 0 ? def.plinth : 0;
            // Front edge of the plinth slabs: at least one cell beyond the front wall even without
            // a porch. Besides the plinth, it is used to place the lamps beside the plinth stair.
            float slabFront = hd + Mathf.Max(1, s.Porch) * 2f;
            if (plinth > 0)
                Plinth(k, hw, hd, slabFront, plinth);

            // ---- floor tiles over body and porch (a plinth brings its own floor) ----
            int stilts = def != null && plinth == 0 ? def.stilts : 0;
            // Floor tiles cover body and porch, with tile centres 1 m inside each 2 m cell. A
            // plinth lays its own slabs, so tiles are skipped then. Stilts force the floor on even
            // when Floor is false.
            if (s.Floor || stilts > 0)
                if (plinth == 0)
                    for (int i = 0; i < s.Width; i++)
                        for (int d = 0; d < s.Depth + s.Porch; d++)
                            k.Floor(t.Floor, new Vector3(-hw + 2f * i + 1f, y0, -hd + 2f * d + 1f), 0f);

            // ---- walls, storey by storey ----
            for (int r = 0; r < s.Rows; r++)
            {
                // Bottom of this storey. The ground storey uses the theme's Wall piece and upper
                // storeys its Upper piece.
                float t0 = y0 + r * storey;
                string lower = r == 0 ? t.Wall : t.Upper;
                if (!s.NoSides)
                {
                    for (int side = -1; side <= 1; side += 2)
                        for (int d = 0; d < s.Depth; d++)
                        {
                            // Each side wall is laid one 2 m cell at a time along z, from -hd to
                            // hd.
                            Vector3 z0 = new Vector3(side * hw, 0f, -hd + 2f * d);
                            Vector3 z1 = new Vector3(side * hw, 0f, -hd + 2f * d + 2f);
                            if (s.HalfSides)
                            {
                                // Half-height sides are 1 m walls on the ground storey only. Upper
                                // storeys stay open.
                                if (r == 0) k.Fill(t.Half, z0, z1, t0, 1f);
                            }
                            else if (s.Windows && r == s.Rows - 1 && s.Depth >= 3 && (d == 1 || d == s.Depth - 2))
                                k.Fill(t.Half, z0, z1, t0, 1f);          // half-height panel under a window gap
                            else
                                k.Fill(lower, z0, z1, t0, storey);
                        }
                }
                // The back wall runs along z = -hd, one bay per width cell.
                if (!s.NoBack)
                    for (int i = 0; i < s.Width; i++)
                    {
                        Vector3 x0 = new Vector3(-hw + 2f * i, 0f, -hd);
                        Vector3 x1 = new Vector3(-hw + 2f * i + 2f, 0f, -hd);
                        if (s.LowBack)
                        {
                            // A low back is a single 1 m wall on the ground storey.
                            if (r == 0) k.Fill(t.Half, x0, x1, t0, 1f);
                        }
                        else k.Fill(lower, x0, x1, t0, storey);
                    }
                // Front wall: the two middle bays on the ground storey keep only a quarter wall beside the door.
                if (!s.OpenFront)
                    for (int i = 0; i < s.Width; i++)
                    {
                        Vector3 x0 = new Vector3(-hw + 2f * i, 0f, hd);
                        Vector3 x1 = new Vector3(-hw + 2f * i + 2f, 0f, hd);
                        // Only the ground storey has the door opening. Upper storeys above the
                        // door get full walls.
                        if (!(s.Door && r == 0 && (i == door - 1 || i == door)))
                            k.Fill(lower, x0, x1, t0, storey);
                        else
                        {
                            // The quarter wall runs from the bay's outer edge (±2) to the door
                            // edge (±DoorHalf), leaving the 2 m centre gap for the door piece.
                            float ax = i == door - 1 ? -2f : 2f;
                            float bx = i == door - 1 ? -DoorHalf : DoorHalf;
                            k.Fill(t.Quarter, new Vector3(ax, 0f, hd), new Vector3(bx, 0f, hd), t0, storey);
                        }
                    }
            }
            // Places the door piece across the gap between the two quarter walls, at floor level.
            if (s.Door && !s.OpenFront)
                k.Wall(t.Door, new Vector3(-DoorHalf, 0f, hd), new Vector3(DoorHalf, 0f, hd), y0, s.OpenDoor);
            // Open-fronted buildings are lifted: close the gap on the back wall above the top storey.
            if (lift > 0f && !s.NoBack && !s.LowBack)
                for (int i = 0; i < s.Width; i++)
                    k.Fill(t.Half, new Vector3(-hw + 2f * i, 0f, -hd), new Vector3(-hw + 2f * i + 2f, 0f, -hd), y0 + s.Rows * storey, lift);

            // ---- corner posts: corner pieces on closed fronts, poles above where the upper storey differs ----
            float riseToEave = eave - y0;
            if (s.CornerPosts)
                for (int side = -1; side <= 1; side += 2)
                    for (int end = -1; end <= 1; end += 2)
                    {
                        Vector3 at = new Vector3(side * hw, y0, end * hd);
                        // Open fronts, or themes without a corner piece, get a plain pole of full
                        // height.
                        if (!closedFront || string.IsNullOrEmpty(t.Corner))
                            k.Post(t.Pole, at, riseToEave);
                        else
                        {
                            // When upper walls differ from ground walls, the corner piece covers
                            // only the ground storey. A pole then tops it up if more than 0.5 m
                            // remains. Example: two rows give a rise of 4, a 2 m corner piece and
                            // a 2 m pole from y0 + 2.
                            float low = t.Upper == t.Wall ? riseToEave : Mathf.Min(riseToEave, storey);
                            k.Post(t.Corner, at, low);
                            if (riseToEave - low > 0.5f)
                                k.Post(t.Pole, at + Vector3.up * low, riseToEave - low);
                        }
                    }

            // ---- belts around closed buildings at every storey line ----
            if (closedFront && t.Belts && !s.NoSides)
            {
                // Belts sit outside the wall line: 0.75 m out when both storeys use the same wall
                // piece, otherwise 0.3 m.
                float offset = t.Upper == t.Wall ? 0.75f : 0.3f;
                for (int r = 1; r <= s.Rows; r++)
                    Belt(k, t.Beam, hw + offset, hd + offset, y0 + r * storey, r == s.Rows, s.Door && r == 1);
            }

            // ---- side posts every other cell ----
            if (s.SidePosts)
            {
                // Side posts start at d = 2 and step by 2, skipping the corners, which already
                // have posts. Depth 4 gives one post per side at z = -hd + 4.
                for (int side = -1; side <= 1; side += 2)
                    for (int d = 2; d < s.Depth; d += 2)
                        k.Post(t.Pole, new Vector3(side * hw, y0, -hd + 2f * d), riseToEave);
                // Open fronts also get posts along the front edge, every other bay.
                if (s.OpenFront)
                    for (int i = 2; i < s.Width; i += 2)
                        k.Post(t.Pole, new Vector3(-hw + 2f * i, y0, hd), riseToEave);
            }

            // ---- plate beams at the eave ----
            if (s.Beams)
            {
                // Plate beams form a rectangle at eave height: both sides, front and back.
                for (int side = -1; side <= 1; side += 2)
                    k.Beam(t.Beam, new Vector3(side * hw, eave, -hd), new Vector3(side * hw, eave, hd));
                k.Beam(t.Beam, new Vector3(-hw, eave, hd), new Vector3(hw, eave, hd));
                k.Beam(t.Beam, new Vector3(-hw, eave, -hd), new Vector3(hw, eave, -hd));
            }

            // ---- porch: posts at the front corners, beams to the body ----
            if (s.Porch > 0)
            {
                // Outer (+z) edge of the porch: 2 m per porch cell beyond the front wall.
                float porchBack = hd + s.Porch * 2f;
                for (int side = -1; side <= 1; side += 2)
                    k.Post(t.Pole, new Vector3(side * hw, y0, porchBack), riseToEave);
                // Below PorchClearance, the front beam is split into two pieces ending at
                // ±DoorHalf, keeping the space in front of the door clear.
                if (riseToEave < PorchClearance)
                    for (int side = -1; side <= 1; side += 2)
                        k.Beam(t.Beam, new Vector3(side * hw, eave, porchBack), new Vector3(side * DoorHalf, eave, porchBack));
                else
                    k.Beam(t.Beam, new Vector3(-hw, eave, porchBack), new Vector3(hw, eave, porchBack));
                // Side beams tie the porch corners back to the body at eave height.
                for (int side = -1; side <= 1; side += 2)
                    k.Beam(t.Beam, new Vector3(side * hw, eave, hd), new Vector3(side * hw, eave, porchBack));
            }

            // ---- unfinished stage "walls": standing structure, no roof, no interior ----
            if (def != null && def.unfinished == "walls")
            {
                // The "walls" stage ends here. It keeps the stilts but draws no roof, interior or
                // lamps.
                if (stilts > 0) Stilts(k, hw, hd, s.Porch, y0, stilts);
                return;
            }

            // Overhang is dropped for steep single-storey roofs: it needs a pitch below 40 or at
            // least two rows. A one-row house at pitch 45 gets no overhang row. The returned ridge
            // height places the hall's carving.
            float ridge = GableRoof(k, s.Width, s.Depth, s.Porch, s.Pitch, eave, s.Overhang && (s.Pitch < 40 || s.Rows >= 2), s.OpenFront);
            // Stilts are drawn after the roof and before furnishing.
            if (stilts > 0) Stilts(k, hw, hd, s.Porch, y0, stilts);
            Interior(k, def, s, hw, hd, y0, eave, ridge);
            // Lamps beside the plinth stair, otherwise at the entrance.
            if (plinth > 0 && def.lamps != false)
            {
                k.Prop(t.Lamp, new Vector3(-hw - 1.2f, plinth, slabFront - 0.8f), 0f);
                k.Prop(t.Lamp, new Vector3(hw + 1.2f, plinth, slabFront - 0.8f), 0f);
            }
            else if (def.lamps ?? (s.Door && !s.OpenFront))
            {
                // Lamps stand 1.2 m beyond the porch front (or the front wall when there is no
                // porch), at x = ±1.9, flanking the door.
                float p = hd + s.Porch * 2f + 1.2f;
                k.Prop(t.Lamp, new Vector3(-1.9f, y0, p), 0f);
                k.Prop(t.Lamp, new Vector3(1.9f, y0, p), 0f);
            }
        }

        /// <summary>Generate a plinth: stacked slab layers with a stair out front. slabFront is where the front
        /// slabs end (entrance side).</summary>
        public static void Plinth(BuildKit k, float hw, float hd, float slabFront, int layers)
        {
            Theme t = k.T;
            // Falls back to the floor piece when the theme has no slab, and to "wood_stair" when
            // it has no stair.
            string slab = t.Slab ?? t.Floor;
            string stair = t.Stair ?? "wood_stair";
            // Every layer covers the full slab area. Layer 0 lies at y = layers and the last at y
            // = 1. Slab centres run from -hw-1 to hw+1 and from -hd-1 to just short of slabFront.
            for (int layer = 0; layer < layers; layer++)
                for (float x = -hw - 1f; x < hw + 1.5f; x += 2f)
                    for (float z = -hd - 1f; z < slabFront; z += 2f)
                        k.Floor(slab, new Vector3(x, layers - layer, z), 0f);
            for (int layer = 0; layer < layers; layer++)
                for (float x = -hw + 1f; x < hw; x += 2f)
                {
                    // The stair has one step per layer, spanning the body's width cells. Example
                    // with 2 layers: step 0 is at y = 1 with z = slabFront + 1, and step 1 is at y
                    // = 0 with z = slabFront + 3.
                    float sz = slabFront + 1f + 2f * layer;
                    k.Prop(stair, new Vector3(x, layers - layer - 1, sz), 0f);   // each step one layer lower, one cell further out
                    // Slab tiles are stacked under each raised step from y = 1 up to the step's
                    // level. The lowest step gets none.
                    for (int fill = 1; fill < layers - layer; fill++)
                        k.Floor(slab, new Vector3(x, fill, sz), 0f);
                }
        }

        /// <summary>Stilt-built floor: poles every other cell down to the ground, then a stair run out front with
        /// a floor tile and four poles under every step above ground.</summary>
        public static void Stilts(BuildKit k, float hw, float hd, int porch, float y0, int stilts)
        {
            Theme t = k.T;
            PieceShape pile = PieceShape.Of(t.Pole);
            // Pole height comes from the piece's measured size when found and taller than 0.5 m,
            // otherwise 2 m.
            float ph = pile.Found && pile.Size.y > 0.5f ? pile.Size.y : 2f;
            // Front edge of body plus porch. Poles and stairs start from here.
            float back = hd + porch * 2f;
            // Poles go every 4 m (every other cell) over body and porch, including both edges. The
            // 0.01 tolerance keeps float stepping from dropping the last row. Pole tops sit 0.15 m
            // under the floor base.
            for (float x = -hw; x <= hw + 0.01f; x += 4f)
                for (float z = -hd; z <= back + 0.01f; z += 4f)
                    PoleDown(k, t.Pole, ph, x, z, y0 - 0.15f);
            // then the stair down from the floor.
            string stair = t.Stair ?? "wood_stair";
            PieceShape fill = PieceShape.Of(stair);
            // Step height is taken from the stair piece when found and taller than 0.4 m,
            // otherwise 1 m.
            float sh = fill.Found && fill.Size.y > 0.4f ? fill.Size.y : 1f;
            // Step count is the stilt height divided by the step height, rounded, and at least 1.
            // Example: stilts 2 with 1 m steps gives 2 steps, with tops at 1 and 0, at z = back +
            // 1 and back + 3.
            int rungs = Mathf.Max(1, Mathf.RoundToInt(stilts / sh));
            for (int i = 0; i < rungs; i++)
            {
                float top = stilts - (i + 1) * sh;
                float sz = back + 1f + 2f * i;
                k.Prop(stair, new Vector3(0f, top, sz), 0f);
                // Only steps whose top is above ground get a floor tile and four poles at ±0.85 m
                // around the step centre. A step at y = 0 stands on the ground.
                if (top > 0.05f)                                        // landing tile on poles for raised steps
                {
                    k.Floor(t.Floor, new Vector3(0f, top, sz), 0f);
                    for (int side = -1; side <= 1; side += 2)
                        for (int end = -1; end <= 1; end += 2)
                            PoleDown(k, t.Pole, ph, side * 0.85f, sz + end * 0.85f, top - 0.15f);
                }
            }
        }

        /// <summary>A post of whole pole pieces from below ground up to the given top.</summary>
        private static void PoleDown(BuildKit k, string pole, float ph, float x, float z, float top)
        {
            // Uses whole pole pieces, enough to reach at least 1.5 m below y = 0. Example: top
            // 1.85 with ph 2 gives ceil(3.35 / 2) = 2 pieces, so the post starts at -2.15 and is 4
            // m long.
            int pieces = Mathf.Max(1, Mathf.CeilToInt((top + 1.5f) / ph));
            k.Post(pole, new Vector3(x, top - pieces * ph, z), pieces * ph);
        }

        /// <summary>A ring of beams at one height: side beams always; the end beams only below the eave, where
        /// the front one is split around the door when overDoor is set.</summary>
        private static void Belt(BuildKit k, string beam, float hw, float hd, float y, bool eave, bool overDoor = false)
        {
            // Each pass draws one side beam along z. Below the eave it also draws one end beam:
            // the back (z = -hd) on the first pass and the front (z = +hd) on the second.
            for (int side = -1; side <= 1; side += 2)
            {
                k.Beam(beam, new Vector3(side * hw, y, -hd), new Vector3(side * hw, y, hd));
                if (!eave)
                {
                    // The front end beam is split into two pieces ending at ±DoorHalf when
                    // overDoor is set.
                    if (overDoor && side > 0)
                        for (int part = -1; part <= 1; part += 2)
                            k.Beam(beam, new Vector3(part * hw, y, hd), new Vector3(part * DoorHalf, y, hd));
                    else
                        k.Beam(beam, new Vector3(-hw, y, side * hd), new Vector3(hw, y, side * hd));
                }
            }
        }

        /// <summary>A stone keep: walls and pillars to the top gallery, belts at every storey, a slab floor with
        /// merlons, a steep roof and a brazier.</summary>
        /// <param name="clearSide">±1: leave that side open between storeys (belts only on the opposite wall
        /// and the two sides reaching towards it); 0: full belts.</param>
        public static void Keep(BuildKit k, int levels, BuildingDef def, int clearSide = 0)
        {
            Theme t = k.T;
            // Gallery floor height: walls start 0.4 m below ground and rise 2 m per level. Three
            // levels put the gallery at 5.6.
            float fy0 = -0.4f + levels * 2f;
            // Eave height of the roof, 2 m above the gallery.
            float post = fy0 + 2f;
            for (int side = -1; side <= 1; side += 2)
            {
                // Stone walls on all four sides of the 4 m square, from -0.4 up to the gallery.
                k.Fill(t.Wall, new Vector3(-2f, 0f, side * 2f), new Vector3(2f, 0f, side * 2f), -0.4f, levels * 2f);
                k.Fill(t.Wall, new Vector3(side * 2f, 0f, -2f), new Vector3(side * 2f, 0f, 2f), -0.4f, levels * 2f);
            }
            for (int e = -1; e <= 1; e += 2)
                for (int n = -1; n <= 1; n += 2)
                {
                    // A pillar at each corner up to the gallery, falling back to the corner piece.
                    // A 2 m pole above it carries the roof.
                    k.Post(t.Pillar ?? t.Corner, new Vector3(e * 2f, -0.4f, n * 2f), levels * 2f);
                    k.Post(t.Pole, new Vector3(e * 2f, fy0, n * 2f), 2f);
                }
            // Belts only at the intermediate levels. There are none for a single level, and the
            // gallery level itself gets none.
            for (int level = 1; level < levels; level++)
            {
                float y = -0.4f + level * 2f;
                float a = 2.75f;
                // A full belt ring sits 2.75 m out, 0.75 m outside the 2 m walls.
                if (clearSide == 0)
                    Belt(k, t.Beam, a, a, y, false, false);
                else
                {
                    // For a cleared side, a beam runs along the far wall (x = -clearSide × 2.75).
                    // Two beams at z = ±2.75 run from it to x = clearSide × 2.4, short of the ring
                    // line on the open side. Example: clearSide 1 gives the far beam at x = -2.75
                    // and side beams from -2.75 to 2.4.
                    float brim = clearSide * 2.4f, wall = -clearSide * a;
                    k.Beam(t.Beam, new Vector3(wall, y, -a), new Vector3(wall, y, a));
                    for (int n = -1; n <= 1; n += 2)
                        k.Beam(t.Beam, new Vector3(wall, y, n * a), new Vector3(brim, y, n * a));
                }
            }
            // Four slab tiles, centred at ±1, cover the 4 m gallery.
            for (float fx = -1f; fx < 1.5f; fx += 2f)       // slab floor of the top gallery
                for (float fz = -1f; fz < 1.5f; fz += 2f)
                    k.Floor(t.Slab ?? t.Floor, new Vector3(fx, fy0, fz), 0f);
            for (int side = -1; side <= 1; side += 2)   // merlons on the parapet
            {
                // One 1 m merlon at the middle of each parapet side, at gallery level.
                k.Wall(t.Merlon, new Vector3(-0.5f, 0f, side * 2f), new Vector3(0.5f, 0f, side * 2f), fy0, false);
                k.Wall(t.Merlon, new Vector3(side * 2f, 0f, -0.5f), new Vector3(side * 2f, 0f, 0.5f), fy0, false);
                // Roof beams at eave height on the two x sides.
                k.Beam(t.Beam, new Vector3(side * 2f, post, -2f), new Vector3(side * 2f, post, 2f));
            }
            // A 2×2-cell roof at pitch 45 with no porch and no overhang, from the eave height.
            GableRoof(k, 2, 2, 0, 45, post, false);
            k.Prop(t.Brazier, new Vector3(0f, fy0, 0f), 0f);
            // The lamp is on unless lamps is explicitly false, and stands outside the front wall
            // at ground level.
            if (def != null && def.lamps != false)
                k.Prop(t.Lamp, new Vector3(1.2f, Sunk, 3.2f), 0f);
        }

        /// <summary>Gable roof: slope rows on both pitches from the eave to the ridge, a ridge cap row, and stepped
        /// gable ends. Returns the ridge height.</summary>
        /// <param name="openFront">leave the front gable end open (lean-to/stall).</param>
        public static float GableRoof(BuildKit k, int widthCells, int depthCells, int porchCells, int pitch,
                                      float eave, bool overhang, bool openFront = false)
        {
            Theme t = k.T;
            // The kit reports the horizontal run and vertical rise of one roof row at this pitch.
            k.RoofRow(pitch, out float run, out float rise);
            float hw = widthCells;
            float backZ = depthCells;
            // Rows per slope cover the half-width, at least 1. For example, a 2 m run over hw = 4
            // gives 2 rows, and the ridge sits 2 × rise above the eave.
            int sections = Mathf.Max(1, Mathf.RoundToInt(hw / run));       // rows per slope
            float ridgeY = eave + sections * rise;
            // The roof extends over body and porch, one 2 m cell per row along z, starting at
            // -backZ.
            int rows = depthCells + porchCells;     // roof runs over body and porch
            for (int side = -1; side <= 1; side += 2)
                for (int row = overhang ? -1 : 0; row < sections; row++)
                {
                    float i = side * (hw - row * run);
                    float y = eave + row * rise;
                    for (int d = 0; d < rows; d++)
                        k.Slope(t.Roof(pitch), new Vector3(i, y, -backZ + 2f * d + 1f), new Vector3(-side, 0f, 0f));
                }
            // One ridge cap per z cell at ridge height. The rise/run ratio is passed with each
            // cap.
            for (int d = 0; d < rows; d++)
                k.Cap(t.Top(pitch), new Vector3(0f, ridgeY, -backZ + 2f * d + 1f), Vector3.forward, rise / run);
            // gable ends at both ends
            for (int gable = -1; gable <= 1; gable += 2)
            {
                // Gable ends sit at z = ±backZ, the body's end walls, not at the porch front.
                if (openFront && gable > 0) continue;       // front end stays open
                float z = gable * backZ;
                for (int side = -1; side <= 1; side += 2)
                    for (int s = 0; s < sections; s++)
                    {
                        float outer = side * (hw - s * run);
                        float inner = side * (hw - (s + 1) * run);
                        // Every step above the first gets wall fill from the eave up to that
                        // step's height, so the stepped gable has no holes.
                        if (s > 0)       // wall fill under each higher step
                            k.FillHeight(new Vector3(outer, 0f, z), new Vector3(inner, 0f, z), eave, s * rise);
                        k.Slope(t.Gable(pitch), new Vector3((outer + inner) * 0.5f, eave + s * rise, z), new Vector3(-gable, 0f, 0f));
                    }
            }
            // Callers use the ridge height to place pieces on the gable (House passes it to
            // Interior).
            return ridgeY;
        }

        /// <summary>A wooden lookout tower: four corner poles, beams at every storey, a railed gallery, a roof
        /// and a brazier.</summary>
        public static void Tower(BuildKit k, int levels, BuildingDef def)
        {
            Theme t = k.T;
            float bottom = Sunk;
            // Gallery height: 2 m per level above Sunk. The eave (post) is 2 m higher.
            float top = bottom + levels * 2f;
            float post = top + 2f;
            for (int side = -1; side <= 1; side += 2)
                for (int end = -1; end <= 1; end += 2)
                    k.Post(t.Pole, new Vector3(side * 2f, bottom, end * 2f), post - bottom);
            // Beams on all four sides of every storey.
            for (int level = 1; level <= levels; level++)
            {
                float y = bottom + level * 2f;
                k.Beam(t.Beam, new Vector3(-2f, y, -2f), new Vector3(2f, y, -2f));
                k.Beam(t.Beam, new Vector3(-2f, y, 2f), new Vector3(2f, y, 2f));
                k.Beam(t.Beam, new Vector3(-2f, y, -2f), new Vector3(-2f, y, 2f));
                k.Beam(t.Beam, new Vector3(2f, y, -2f), new Vector3(2f, y, 2f));
            }
            // Gallery floor.
            for (int fx = 0; fx < 2; fx++)
                for (int fz = 0; fz < 2; fz++)
                    k.Floor(t.Floor, new Vector3(-2f + 2f * fx + 1f, top, -2f + 2f * fz + 1f), 0f);
            // Railings (half walls) around the gallery.
            k.Fill(t.Half, new Vector3(-2f, 0f, -2f), new Vector3(2f, 0f, -2f), top, 1f);
            k.Fill(t.Half, new Vector3(-2f, 0f, 2f), new Vector3(2f, 0f, 2f), top, 1f);
            k.Fill(t.Half, new Vector3(-2f, 0f, -2f), new Vector3(-2f, 0f, 2f), top, 1f);
            k.Fill(t.Half, new Vector3(2f, 0f, -2f), new Vector3(2f, 0f, 2f), top, 1f);
            // Eave beams, roof, brazier.
            k.Beam(t.Beam, new Vector3(-2f, post, -2f), new Vector3(-2f, post, 2f));
            k.Beam(t.Beam, new Vector3(2f, post, -2f), new Vector3(2f, post, 2f));
            // Same fixed 2×2-cell, pitch 45 roof as the keep, without overhang.
            GableRoof(k, 2, 2, 0, 45, post, false);
            k.Prop(t.Brazier, new Vector3(0f, top, 0f), 0f);
            if (def != null && def.lamps != false)
                k.Prop(t.Lamp, new Vector3(1.2f, bottom, 3.2f), 0f);
        }

        /// <summary>Walled yard: fence on all four sides with an open gate in the front, gate posts, training
        /// gear for training yards and lamps flanking the gate.</summary>
        public static void Yard(BuildKit k, BuildingDef def)
        {
            Theme t = k.T;
            // Width and depth are used as half-extents in metres, not cells, matching Extents for
            // yards.
            float hw = def.width, hd = def.depth;
            float y = 0f;
            for (int side = -1; side <= 1; side += 2)
                k.Fill(t.Fence, new Vector3(side * hw, 0f, -hd), new Vector3(side * hw, 0f, hd), y, 0.1f);
            k.Fill(t.Fence, new Vector3(-hw, 0f, -hd), new Vector3(hw, 0f, -hd), y, 0.1f);
            // The front fence is split into two runs, leaving the gate opening from x = -2 to 2.
            k.Fill(t.Fence, new Vector3(-hw, 0f, hd), new Vector3(-2f, 0f, hd), y, 0.1f);
            k.Fill(t.Fence, new Vector3(2f, 0f, hd), new Vector3(hw, 0f, hd), y, 0.1f);
            for (int side = -1; side <= 1; side += 2)
                k.Post(t.Pole, new Vector3(side * 2f, y, hd), 2f);
            // The role is compared as given, without the lowercasing Interior applies, so only the
            // exact lowercase "training" matches.
            if ((def.role ?? "") == "training")
            {
                for (int i = 0; i < 3; i++)
                    k.Prop("piece_TrainingDummy", new Vector3(-hw + 3f + i * 3f, y, -hd + 3f), 0f);
                for (int i = 0; i < 2; i++)
                    k.Prop("piece_ArcheryTarget", new Vector3(hw - 3f - i * 3.5f, y, -hd + 1.5f), 0f);
                k.Prop("piece_logbench01|piece_bench01", new Vector3(-hw + 1.5f, y, hd - 2.5f), 90f);
                k.Prop("piece_chest_wood", new Vector3(hw - 1.5f, y, hd - 2f), 270f);
            }
            if (def.lamps != false)
                for (int side = -1; side <= 1; side += 2)
                    k.Prop(t.Lamp, new Vector3(side * 2.8f, y, hd + 0.8f), 0f);   // flanking the gate
        }

        /// <summary>Work site before building: a checkerboard of foundation tiles with a full front row, corner
        /// posts, one beam across the back and piles of building stock.</summary>
        public static void Site(BuildKit k, int width, int depth)
        {
            Theme t = k.T;
            float hw = width, hd = depth;
            // Tiles and posts sit at the 0.1 floor height.
            float y = 0.1f;
            for (int i = 0; i < width; i++)
                for (int d = 0; d < depth; d++)
                    if ((i + d) % 2 == 0 || d == 0)         // checkerboard + one full row
                        k.Floor(t.Floor, new Vector3(-hw + 2f * i + 1f, y, -hd + 2f * d + 1f), 0f);
            for (int side = -1; side <= 1; side += 2)
                for (int end = -1; end <= 1; end += 2)
                    k.Post(t.Pole, new Vector3(side * hw, y, end * hd), end < 0 ? 4f : 2f);   // tall rear posts, short front posts
            // A single beam joins the tops of the two tall rear posts.
            k.Beam(t.Beam, new Vector3(-hw, y + 4f, -hd), new Vector3(hw, y + 4f, -hd));
            // piled stock beside the platform
            k.Prop("wood_stack|wood_core_stack", new Vector3(hw + 1.5f, 0f, hd - 1f), 0f);
            k.Prop("wood_stack|wood_core_stack", new Vector3(hw + 1.5f, 0f, hd - 3f), 0f);
            k.Prop("stone_pile|wood_stack", new Vector3(-hw - 1.5f, 0f, hd - 1.5f), 0f);
        }

        /// <summary>Furnishes the interior by the building's role. Some stations appear only once the matching
        /// boss key is set.</summary>
        private static void Interior(BuildKit k, BuildingDef def, Gabled s, float hw, float hd, float y0, float eave, float ridge)
        {
            Theme t = k.T;
            // A null role gives "" and falls to the default case, which furnishes nothing. The
            // role is lowercased before matching.
            string role = (def.role ?? "").ToLowerInvariant();
            // Used only by the smithy, which defaults it when empty.
            string key = def.forgeKey;
            switch (role)
            {
                case "hall":
                    // Hearth at the hall centre.
                    k.Prop("hearth|fire_pit", new Vector3(0f, y0, 0f), 0f);
                    // a long table with benches on both sides, on each side of the hearth
                    for (int h = -1; h <= 1; h += 2)
                    {
                        // Tables at x = ±(hw - 2.4). The inner bench sits 1.2 m toward the centre
                        // and the outer one 1.1 m toward the wall. Example: hw 6 gives tables at
                        // ±3.6 and benches at ±2.4 and ±4.7.
                        float hx = h * (hw - 2.4f);
                        Along(k, "piece_table_oak|piece_table", new Vector3(hx, y0, 0f), Vector3.forward);
                        Along(k, "piece_bench01", new Vector3(hx - h * 1.2f, y0, 0f), Vector3.forward);
                        Along(k, "piece_bench01", new Vector3(hx + h * 1.1f, y0, 0f), Vector3.forward);
                    }
                    // The throne stands by the back wall, with a rug in front of it and braziers
                    // 2.2 m to each side.
                    k.Prop("piece_throne01|piece_chair02", new Vector3(0f, y0, -hd + 1.3f), 0f);
                    k.Prop("rug_wolf|rug_fur", new Vector3(0f, y0 + 0.02f, -hd + 3.2f), 0f);
                    for (int side = -1; side <= 1; side += 2)
                        k.Prop(t.Brazier, new Vector3(side * 2.2f, y0, -hd + 1.5f), 0f);
                    // Placed at ridge height at the front edge of the porch, or the front wall
                    // when there is no porch.
                    k.Prop(t.Carving, new Vector3(0f, ridge, hd + s.Porch * 2f), 0f);       // on the gable over the entrance
                    break;
                case "bank":
                    // The counter sits 3 m inside the front wall unless the body is too shallow.
                    // Then it clamps to 2.2 m from the back. Example: hd 2 gives max(0.2, -1) =
                    // 0.2.
                    float counterZ = Mathf.Max(-hd + 2.2f, hd - 3f);
                    Along(k, "piece_table", new Vector3(-1.2f, y0, counterZ), Vector3.right);
                    Along(k, "piece_table", new Vector3(1.2f, y0, counterZ), Vector3.right);
                    // Three chests along the back wall at x = -chestX, 0 and chestX. chestX
                    // shrinks from 2 so they stay 0.9 m inside narrow side walls.
                    float chestX = Mathf.Min(2f, hw - 0.9f);
                    for (int n = -1; n <= 1; n++)
                        k.Prop("piece_chest|piece_chest_wood", new Vector3(n * chestX, y0, -hd + 0.8f), 0f);
                    // The extra chest needs both a body at least 3 m in half-width and the
                    // "defeated_bonemass" key.
                    if (hw >= 3f)
                        k.WithKey("defeated_bonemass", () =>
                            k.Prop("piece_chest_blackmetal|piece_chest", new Vector3(hw - 1f, y0, -hd + 2.5f), 270f));
                    k.Prop("rug_deer|rug_fur", new Vector3(0f, y0 + 0.02f, hd - 1.3f), 0f);
                    k.Prop(t.Brazier, new Vector3(-hw + 0.8f, y0, hd - 0.8f), 0f);
                    break;
                case "post":
                    Along(k, "piece_table", new Vector3(0f, y0, hd - 2.6f), Vector3.right);
                    k.Prop("piece_chest_wood", new Vector3(-hw + 1f, y0, -hd + 0.8f), 0f);
                    k.Prop("piece_chest_wood", new Vector3(-hw + 2.6f, y0, -hd + 0.8f), 0f);
                    k.Prop("piece_cartographytable|piece_table", new Vector3(hw - 1.5f, y0, -hd + 1.5f), 0f);
                    break;
                case "store":
                    Along(k, "piece_table", new Vector3(0f, y0, hd - 2f), Vector3.right);
                    k.Prop("piece_chest_barrel|piece_chest_wood", new Vector3(-hw + 1f, y0, -hd + 1f), 0f);
                    k.Prop("piece_chest_barrel|piece_chest_wood", new Vector3(-hw + 2.2f, y0, -hd + 1f), 0f);
                    k.Prop("piece_chest_wood", new Vector3(hw - 1.2f, y0, -hd + 1f), 0f);
                    k.Prop("wood_stack", new Vector3(hw - 1.2f, y0, 0f), 0f);
                    break;
                case "smithy":
                    // The workbench stands only until the forge key is set; the forge and its extensions after.
                    if (string.IsNullOrEmpty(key)) key = "defeated_eikthyr";
                    // Saves NotKey, sets it to the forge key for the two workbench props and
                    // restores it. Restoring keeps later props in this and following buildings
                    // from inheriting the condition.
                    string notKey = k.NotKey;
                    k.NotKey = key;
                    k.Prop("piece_workbench", new Vector3(0f, y0, -hd + 1.5f), 0f);
                    k.Prop("piece_workbench_ext1", new Vector3(-2.5f, y0, -hd + 1.5f), 0f);
                    k.NotKey = notKey;
                    // The whole forge set is placed under the key. The smelter and kiln stand 2.2
                    // m outside the +x side wall.
                    k.WithKey(key, () =>
                    {
                        k.Prop("forge", new Vector3(0f, y0, -hd + 1.4f), 0f);
                        k.Prop("forge_ext6", new Vector3(-1.9f, y0, -hd + 1.2f), 0f);
                        k.Prop("forge_ext1", new Vector3(-1.5f, y0, 0.3f), 0f);
                        k.Prop("forge_ext3", new Vector3(1.6f, y0, 0.3f), 0f);
                        k.Prop("forge_ext2", new Vector3(hw - 1f, y0, -hd + 3f), 270f);
                        k.Prop("forge_ext4", new Vector3(-hw + 1f, y0, -hd + 3f), 90f);
                        k.Prop("forge_ext5", new Vector3(2.4f, y0, -hd + 0.6f), 0f);
                        k.Prop("smelter", new Vector3(hw + 2.2f, y0, -hd + 2f), 270f);
                        k.Prop("charcoal_kiln", new Vector3(hw + 2.2f, y0, -hd + 5f), 270f);
                    });
                    // The blast furnace stands outside, 2.4 m in front of the front wall, turned
                    // 180.
                    k.WithKey("defeated_bonemass", () =>
                    { k.Prop("blastfurnace", new Vector3(-hw + 1.2f, y0, hd + 2.4f), 180f); });
                    k.Prop("piece_chest_wood", new Vector3(hw - 1f, y0, hd - 1f), 270f);
                    break;
                case "benches":
                    // One station per entry, side by side along the back wall.
                    float sx = 2.5f;
                    float x0 = -(def.benches.Count - 1) * sx * 0.5f;
                    foreach (string spec in def.benches)
                    {
                        // Each spec yields a prefab, a station level and a key. StationLevel is
                        // set for that one prop and reset to 0, so it never leaks to the next spec
                        // or later props.
                        CampStations.Parse(spec, out string prefab, out int level, out string jkey);
                        k.StationLevel = level;
                        k.WithKey(jkey, () => k.Prop(prefab, new Vector3(x0, y0, -hd + 1.4f), 0f));
                        k.StationLevel = 0;
                        x0 += sx;
                    }
                    k.Prop("piece_chest_wood", new Vector3(hw - 1f, y0, hd - 1f), 270f);
                    break;
                case "workshop":
                    // The base workbench pieces are placed unconditionally. Each later tier is
                    // gated on its own key, with the stonecutter and artisan station outside the
                    // side walls.
                    k.Prop("piece_workbench", new Vector3(0f, y0, -hd + 1.5f), 0f);
                    k.Prop("piece_workbench_ext1", new Vector3(-2.4f, y0, -hd + 1.3f), 0f);
                    k.Prop("piece_workbench_ext3", new Vector3(2.3f, y0, -hd + 1.2f), 0f);
                    k.Prop("piece_workbench_ext2", new Vector3(hw - 1.2f, y0, 0f), 270f);
                    k.WithKey("defeated_gdking", () =>
                    {
                        k.Prop("piece_workbench_ext4", new Vector3(-hw + 0.7f, y0, 0f), 90f);
                        k.Prop("piece_cauldron", new Vector3(-hw + 1.6f, y0, hd - 2f), 0f);
                        k.Prop("piece_stonecutter", new Vector3(hw + 2.5f, y0, 0f), 270f);
                    });
                    k.WithKey("defeated_bonemass", () =>
                    { k.Prop("piece_artisanstation", new Vector3(-hw - 2.6f, y0, 0f), 90f); });
                    k.WithKey("defeated_dragon", () =>
                    { k.Prop("piece_spinningwheel", new Vector3(hw - 1.4f, y0, hd - 2f), 270f); });
                    break;
                case "hunter":
                    k.Prop("rug_deer|rug_fur", new Vector3(0f, y0 + 0.02f, 0f), 0f);
                    k.Prop("rug_wolf|rug_fur", new Vector3(0f, y0 + 0.02f, -hd + 2f), 0f);
                    // This piece stands outside the +x wall. The fire pit is 3 m in front of the
                    // front wall.
                    k.Prop("piece_workbench_ext2", new Vector3(hw + 1.5f, y0, 0f), 270f);
                    k.Prop("piece_chest_wood", new Vector3(-hw + 1f, y0, -hd + 0.8f), 0f);
                    k.Prop("fire_pit", new Vector3(0f, y0, hd + 3f), 0f);
                    break;
                case "seer":
                    k.Prop("piece_cauldron", new Vector3(0f, y0, -0.4f), 0f);
                    k.Prop("rug_bogwitch_fur|rug_fur", new Vector3(0f, y0 + 0.02f, hd - 0.9f), 0f);
                    k.Prop(t.Brazier, new Vector3(-hw + 0.7f, y0, -hd + 0.7f), 0f);
                    break;
                case "inn":
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // One round table per side at x = ±(hw - 2.2). A chair in front of each
                        // faces back toward it.
                        k.Prop("piece_table_round|piece_table", new Vector3(side * (hw - 2.2f), y0, 0f), 0f);
                        k.Prop("piece_chair", new Vector3(side * (hw - 2.2f), y0, 1.2f), 180f);
                        // The second chair, behind each table, is left out when beds take the back
                        // wall.
                        if (def.beds <= 0)
                            k.Prop("piece_chair", new Vector3(side * (hw - 2.2f), y0, -1.2f), 0f);
                    }
                    // The fire pit moves forward to z = 1.5 when there are beds, otherwise it
                    // stays 2.2 m from the back.
                    k.Prop("fire_pit", new Vector3(0f, y0, def.beds > 0 ? 1.5f : -hd + 2.2f), 0f);
                    k.Prop("piece_chest_barrel|piece_chest_wood", new Vector3(-hw + 1f, y0, -hd + 1f), 0f);
                    k.WithKey("defeated_gdking", () =>
                        k.Prop("fermenter", new Vector3(hw - 1.2f, y0, -hd + 1.2f), 270f));
                    // Without beds the inn is done here. With beds, at most two go against the
                    // back wall at x = ±1.3.
                    if (def.beds <= 0) break;
                    for (int b = 0; b < Mathf.Min(2, def.beds); b++)
                        k.Prop("piece_bed02|bed", new Vector3(b == 0 ? -1.3f : 1.3f, y0, -hd + 1f), 0f);
                    for (int side = -1; side <= 1; side += 2)
                        k.Prop("piece_bench01", new Vector3(side * (hw - 0.6f), y0, 1.6f), 90f);    // benches along the sides
                    break;
                case "stall":
                    // The selling table runs across x, 1 m inside the front edge.
                    Along(k, "piece_table", new Vector3(0f, y0, hd - 1f), Vector3.right);
                    k.Prop("piece_chest_barrel|piece_chest_wood", new Vector3(-hw + 0.8f, y0, -hd + 0.8f), 0f);
                    k.Prop("piece_chest_wood", new Vector3(hw - 0.9f, y0, -hd + 0.8f), 0f);
                    break;
                case "home":
                    // Bed and chest by the back wall, fire pit at the centre.
                    k.Prop("piece_bed02|bed", new Vector3(-hw + 1.2f, y0, -hd + 1.5f), 0f);
                    k.Prop("piece_chest_wood", new Vector3(hw - 1f, y0, -hd + 0.8f), 0f);
                    k.Prop("fire_pit", new Vector3(0f, y0, 0f), 0f);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Places a prefab as a 1 m span centred on center along dir, at the centre's height. This
        /// orients tables and benches along dir.
        /// </summary>
        private static void Along(BuildKit k, string prefab, Vector3 center, Vector3 dir)
            => k.Wall(prefab, center - dir * 0.5f, center + dir * 0.5f, center.y);

        /// <summary>Shape options for <see cref="House"/>.</summary>
        public class Gabled
        {
            /// <summary>
            /// Porch depth in 2 m cells beyond the front wall. It extends floor, roof rows and
            /// posts.
            /// </summary>
            public int Porch;
            /// <summary>
            /// Passed to the kit with the door piece. Not used elsewhere here.
            /// </summary>
            public bool OpenDoor;
            /// <summary>
            /// Removes the front wall, lifts the eave by OpenFrontLift, skips the front gable end
            /// and switches corner posts to plain poles.
            /// </summary>
            public bool OpenFront;
            /// <summary>
            /// Side walls become 1 m walls on the ground storey only.
            /// </summary>
            public bool HalfSides;
            /// <summary>
            /// Removes both side walls. It also suppresses belts.
            /// </summary>
            public bool NoSides;
            public bool NoBack;
            /// <summary>
            /// The back wall becomes a single 1 m wall, and the lift strip above it is skipped.
            /// </summary>
            public bool LowBack;
            public bool Beams;
            public bool SidePosts;
            /// <summary>
            /// Width in cells. It doubles as the half-width in metres and should be even to centre
            /// the door.
            /// </summary>
            public int Width = 4;
            public int Depth = 4;
            /// <summary>
            /// Storeys of 2 m each.
            /// </summary>
            public int Rows = 1;
            /// <summary>
            /// Roof pitch handed to RoofRow and the theme's roof, top and gable lookups. Values of
            /// 40 and above also suppress the overhang on single-row buildings.
            /// </summary>
            public int Pitch = 45;
            public bool Floor = true;
            public bool Door = true;
            public bool Windows = true;
            public bool Overhang = true;
            public bool CornerPosts = true;
            /// <summary>
            /// Floor height the walls and props stand on. The default 0.1 matches a floor tile's
            /// top.
            /// </summary>
            public float Base = 0.1f;
        }
    }
}
