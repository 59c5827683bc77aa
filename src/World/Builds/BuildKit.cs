namespace ValheimMMO.World.Builds;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds a structure out of Valheim construction pieces.
///
/// Everything is in a small local frame, and Push/Pop moves that frame.
///
/// A piece is recorded only if its prefab resolved; names that do not resolve
/// land in Missing. Every prefab is measured from the real mesh and oriented
/// by that instead of by an asset name.
/// </summary>
public class BuildKit
{
    public const float FloorLift = 0.1f;
    public const float Cell = 2f;
    public readonly List<PieceSpec> Pieces = new List<PieceSpec>();
    public readonly List<string> Missing = new List<string>();
    public string Key;
    public string NotKey;
    public string Group;
    public bool UsableStations;
    public int StationLevel;
    public Theme T = Theme.Get(null);

    Vector3 _origin = Vector3.zero;
    Quaternion _rot = Quaternion.identity;

    /// <summary>Outer footprint extents {x, front depth, backZ} for this build.
    /// When set, any <see cref="Prop"/> that lands outside it is grounded.</summary>
    public Vector3? Outline;
    readonly Stack<Vector3> _origins = new Stack<Vector3>();
    readonly Stack<Quaternion> _rots = new Stack<Quaternion>();

    #region Frame
    /// <summary>Moves the frame to the point reached by walking <paramref name="localOrigin"/>
    /// in the current frame, turned by <paramref name="yaw"/>. Undo with <see cref="Pop"/>.</summary>
    public void Push(Vector3 localOrigin, float yaw)
    {
        // Both stacks are pushed together and must stay the same depth. Every Push needs exactly
        // one Pop, and a Pop on empty stacks throws.
        _origins.Push(_origin);
        _rots.Push(_rot);
        // The old rotation is used before it is updated, so the offset is walked in the parent
        // frame and the yaw applies only to what is drawn afterwards.
        _origin = _origin + _rot * localOrigin;
        _rot = _rot * Quaternion.Euler(0f, yaw, 0f);
    }

    public void Pop()
    {
        _origin = _origins.Pop();
        _rot = _rots.Pop();
    }

    /// <summary>A local offset as it lands in world space.</summary>
    public Vector3 World(Vector3 local) => _origin + _rot * local;

    /// <summary>A local lean as a world facing.</summary>
    public float WorldYaw(float localYaw) => (_rot * Quaternion.Euler(0f, localYaw, 0f)).eulerAngles.y;
    #endregion

    #region Placement
    /// <summary>Keys every piece drawn inside <paramref name="draw"/>; nested keys are
    /// joined with "+".</summary>
    public void WithKey(string key, System.Action draw)
    {
        if (string.IsNullOrEmpty(key)) { draw(); return; }
        string prev = Key;
        Key = string.IsNullOrEmpty(prev) ? key : prev + "+" + key;
        draw();
        Key = prev;
    }

    /// <summary>One piece at an exact, world-facing pose. Records only a resolved prefab.</summary>
    public void Raw(string prefab, Vector3 pivot, Quaternion rot, bool open = false)
    {
        string name = PieceShape.Resolve(prefab);
        if (name == null)
        {
            // Missing keeps the requested name, not the resolved one, and holds each name only
            // once.
            if (!Missing.Contains(prefab)) Missing.Add(prefab);
            return;
        }
        PieceSpec spec = new PieceSpec();
        spec.Prefab = name; spec.Pos = World(pivot); spec.Rot = _rot * rot;
        spec.Key = Key; spec.NotKey = NotKey; spec.Open = open; spec.Group = Group;
        spec.Station = UsableStations && CampStations.IsStation(name); spec.Level = StationLevel;
        Pieces.Add(spec);
    }

    bool Shape(string prefab, out PieceShape s)
    {
        s = PieceShape.Of(prefab);
        if (s.Found) return true;
        if (!Missing.Contains(prefab)) Missing.Add(prefab);
        return false;
    }

    /// <summary>Ground-level decoration, with the offset measured rather than guessed.</summary>
    public void Prop(string prefab, Vector3 pos, float yaw = 0f, bool open = false)
    {
        float lift = 0f;
        // Every piece added after this count belongs to the prop, including all pieces of a "bp:"
        // blueprint.
        int countBefore = Pieces.Count;
        if (prefab.StartsWith("bp:"))
        {
            // This prop is itself a built structure, drawn in its own frame.
            Push(pos, yaw);
            Blueprints.Draw(this, prefab.Substring(3));
            Pop();
        }
        else
        {
            PieceShape s = PieceShape.Of(prefab);
            // A hanging piece is lowered so its mesh top meets pos. A pivot-on-top piece is raised
            // so its mesh bottom meets pos. An unfound shape gets no lift and lands in Missing
            // through Raw.
            lift = s.Found && Hangs(s.Name) ? -s.MeshMax.y
                : (PivotOnTop(s) ? -s.MeshMin.y : 0f);
            Raw(prefab, pos + Vector3.up * lift, Quaternion.Euler(0f, yaw, 0f), open);
        }
        // A prop that landed outside the outline stands on the ground instead.
        if (Outline.HasValue && countBefore < Pieces.Count)
        {
            Vector3 o = Outline.Value;
            // The outline is tested against the local pos, with a 0.3 margin. Outline (4, 3, 5)
            // grounds a prop whose x lies beyond ±4.3, or whose z is below -3.3 or above 5.3.
            bool outside = Mathf.Abs(pos.x) > o.x + 0.3f || pos.z < -o.y - 0.3f || pos.z > o.z + 0.3f;
            if (outside)
            {
                // The ground height is the world height of the requested pos, before any mesh
                // lift, so Lift is each piece's height above where the prop was asked to stand.
                float groundY = World(pos).y;
                for (int i = countBefore; i < Pieces.Count; i++)
                {
                    Pieces[i].Grounded = true;
                    Pieces[i].Lift = Pieces[i].Pos.y - groundY;
                }
            }
        }
    }

    /// <summary>A piece whose pivot sits at the top of its mesh, so it is lifted by the
    /// depth of the mesh below the pivot.</summary>
    public static bool PivotOnTop(PieceShape s) =>
        s.Found && s.IsPiece && s.Snaps == 0 && s.MeshMin.y < -0.3f && s.MeshMax.y < 0.3f && !Hangs(s.Name);

    /// <summary>A piece that hangs below its pivot, such as a ceiling light.</summary>
    public static bool Hangs(string prefab) =>
        prefab != null && prefab.IndexOf("ceiling", System.StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>A prop marked as standing on the ground at <paramref name="groundY"/>.</summary>
    public void GroundProp(string prefab, Vector3 pos, float groundY, float yaw = 0f, bool open = false)
    {
        int first = Pieces.Count;
        Prop(prefab, pos, yaw, open);
        // This overwrites any Lift that Prop already set from the outline test, measuring it from
        // the given groundY instead.
        for (int i = first; i < Pieces.Count; i++) { Pieces[i].Grounded = true; Pieces[i].Lift = Pieces[i].Pos.y - groundY; }
    }
    #endregion

    #region Walls
    /// <summary>One straight wall run between two ground points.</summary>
    public void Wall(string prefab, Vector3 a, Vector3 b, float y, bool open = false)
    {
        PieceShape s;
        if (!Shape(prefab, out s)) return;
        Vector3 d = b - a;
        d.y = 0f;
        // A zero-length run still needs a direction to turn toward, so it falls back to x.
        if (d.sqrMagnitude < 0.0001f) d = Vector3.right;
        Quaternion rot = PieceShape.YawTo(s.LongAxis, d);
        // Rotate about the mesh centre at its base.
        Vector3 localCentre = new Vector3(s.Center.x, s.Min.y, s.Center.z);
        Vector3 mid = (a + b) * 0.5f;
        mid.y = y;
        // Subtracting the rotated base centre puts the middle of the mesh base on mid at height y.
        Raw(s.Name, mid - rot * localCentre, rot, open);
    }

    /// <summary>A wall filled with as many pieces across and rows up as will fit.</summary>
    public void Fill(string prefab, Vector3 a, Vector3 b, float y, float height)
    {
        PieceShape s;
        if (!Shape(prefab, out s)) return;
        // The 0.25 floor keeps a tiny measured width from multiplying the piece count. A run of 6
        // with width 2 gives 3 pieces, spaced evenly along the run.
        float flush = Mathf.Max(0.25f, s.Width);
        float cell = s.Size.y > 0.2f ? s.Size.y : Cell;
        float run = Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));
        int across = Mathf.Max(1, Mathf.RoundToInt(run / flush));
        int down = Mathf.Max(1, Mathf.RoundToInt(height / cell));
        for (int k = 0; k < down; k++)
            for (int i = 0; i < across; i++)
                Wall(s.Name, Vector3.Lerp(a, b, i / (float)across), Vector3.Lerp(a, b, (i + 1) / (float)across), y + k * cell, false);
    }

    /// <summary>A low wall laid in piece heights: whole cells first, then half pieces
    /// for what is left.</summary>
    public void FillHeight(Vector3 a, Vector3 b, float y, float height)
    {
        PieceShape pillar = PieceShape.Of(T.Upper), band = PieceShape.Of(T.Half);
        float cell = pillar.Found && pillar.Size.y > 0.2f ? pillar.Size.y : Cell;
        float half = band.Found && band.Size.y > 0.2f ? band.Size.y : Cell * 0.5f;
        float left = height;
        while (left > 0.25f)
        {
            // A whole piece is used when the remainder is within FloorLift of a cell. Height 3
            // with cell 2 and half 1 gives one Upper row, then one Half row. Both sizes are at
            // least 0.2, so the loop always ends.
            if (left >= cell - FloorLift) { Fill(T.Upper, a, b, y, cell); y += cell; left -= cell; }
            else { Fill(T.Half, a, b, y, half); y += half; left -= half; }
        }
    }

    /// <summary>A free-standing post, stacked in whole cells.</summary>
    public void Post(string prefab, Vector3 basePos, float height)
    {
        PieceShape s;
        if (!Shape(prefab, out s)) return;
        float cell = s.Size.y > 0.2f ? s.Size.y : Cell;
        int cells = Mathf.Max(1, Mathf.RoundToInt(height / cell));
        Vector3 localCentre = new Vector3(s.Center.x, s.Min.y, s.Center.z);
        for (int k = 0; k < cells; k++)
            Raw(s.Name, basePos + Vector3.up * (k * cell) - localCentre, Quaternion.identity);
    }

    /// <summary>Beam pieces laid end to end from <paramref name="a"/> to <paramref name="b"/>.</summary>
    public void Beam(string prefab, Vector3 a, Vector3 b)
    {
        PieceShape s;
        if (!Shape(prefab, out s)) return;
        float l = Mathf.Max(0.5f, s.Width);
        // The count uses the full 3D distance, but the facing uses only the horizontal part of the
        // run.
        int pieces = Mathf.Max(1, Mathf.RoundToInt(Vector3.Distance(a, b) / l));
        Vector3 along = b - a;
        along.y = 0f;
        Quaternion rot = PieceShape.YawTo(s.LongAxis, along);
        Vector3 localCentre = s.Center;
        for (int i = 0; i < pieces; i++)
            Raw(s.Name, Vector3.Lerp(a, b, (i + 0.5f) / pieces) - rot * localCentre, rot);
    }
    #endregion

    #region Floors and roofs
    /// <summary>One floor tile, with its top face at <paramref name="center"/>.</summary>
    public void Floor(string prefab, Vector3 center, float yaw = 0f)
    {
        PieceShape s;
        if (!Shape(prefab, out s)) return;
        Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
        Vector3 localTop = new Vector3(s.Center.x, s.Max.y, s.Center.z);
        Raw(s.Name, center - rot * localTop, rot);
    }

    /// <summary>A slope with its uphill end toward <paramref name="uphill"/> and its low end
    ///  on <paramref name="lowMid"/>, oriented by the measured prefab.</summary>
    public void Slope(string prefab, Vector3 lowMid, Vector3 uphill)
    {
        PieceShape s;
        if (!Shape(prefab, out s)) return;
        // An Uphill shorter than about 0.7 is treated as unmeasured, and the slope then falls back
        // to forward and its base centre.
        Quaternion rot = PieceShape.YawTo(s.Uphill.sqrMagnitude > 0.5f ? s.Uphill : Vector3.forward, uphill);
        Vector3 low = s.Uphill.sqrMagnitude > 0.5f ? s.Bottom : new Vector3(s.Center.x, s.Min.y, s.Center.z);
        Raw(s.Name, lowMid - rot * low, rot);
    }

    /// <summary>One roof tile standing on <paramref name="apex"/>, running along
    /// <paramref name="along"/>. The apex is the seam along the gable - the ridge.</summary>
    public void Cap(string prefab, Vector3 apex, Vector3 along, float slope)
    {
        PieceShape s;
        if (!Shape(prefab, out s)) return;
        // A square footprint shows no long axis; lay it along x.
        Vector3 axis = Mathf.Abs(s.Size.z - s.Size.x) > 0.3f ? s.LongAxis : Vector3.right;
        Quaternion rot = PieceShape.YawTo(axis, along);
        Vector3 apexFace, pivot;
        if (s.Size.y > 0.05f)
        {
            // A solid block: the seam bears on its flat top.
            apexFace = new Vector3(s.Center.x, s.Max.y, s.Center.z);
            pivot = apex;
        }
        else
        {
            // A flat plate bears on its underside, dropped by half its width times the slope.
            apexFace = new Vector3(s.Center.x, s.Min.y, s.Center.z);
            // When the axis is x, the width across the ridge is the z size. A plate 2 across at
            // slope 0.5 drops by 0.5.
            float halfAcross = (axis == Vector3.right ? s.Size.z : s.Size.x) * 0.5f;
            pivot = apex - Vector3.up * (halfAcross * slope);
        }
        Raw(s.Name, pivot - rot * apexFace, rot);
    }
    #endregion

    #region Open-room framing
    /// <summary>One roof row's advance across and its rise, measured from the roof piece
    /// for <paramref name="pitch"/>.</summary>
    public void RoofRow(int pitch, out float run, out float rise)
    {
        PieceShape s = PieceShape.Of(T.Roof(pitch));
        // If the roof piece is missing or measures too small, a row falls back to a run of 2 and a
        // rise of 2 at pitch 40 and above, otherwise 1.
        run = s.Found && s.Run > 0.5f ? s.Run : 2f;
        rise = s.Found && s.Rise > 0.2f ? s.Rise : pitch >= 40 ? 2f : 1f;
    }

    #endregion
}
