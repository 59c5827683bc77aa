namespace ValheimMMO.Events;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.World.Builds;

// Seasonal world decorations. An event carries a decorations list (EventDecor: a prop and where it goes). The pieces are added to each camp the decoration applies to, keyed and grouped by the event.
public static class EventDecorations
{
    /// <summary>
    /// Event decoration pieces are keyed and grouped by this prefix plus the event id, so
    /// IsEventKey can pick them out of a camp's pieces.
    /// </summary>
    public const string KeyPrefix = "event:";

    public static bool IsEventKey(string key) { return key != null && key.StartsWith(KeyPrefix, StringComparison.Ordinal); }
    public static bool On(string key) { return SeasonalEvents.IsRunning(key.Substring(KeyPrefix.Length)); }

    // A decoration's camp: empty means the starter camp, "*" every camp, and "outposts" every camp except the starter and the capital.
    public static bool Applies(EventDecor d, string campId)
    {
        // A null or empty camp counts as the starter camp.
        string camp = string.IsNullOrEmpty(d.camp) ? "starter" : d.camp;
        return camp == "*" || camp == campId || (camp == "outposts" && campId != "starter" && campId != "capital");
    }

    // Places the decorations: relative to a building's footprint, to an NPC spot, or to the camp's origin when neither is found.
    public static void AddTo(CampBuild cb, string campId)
    {
        if (cb == null) { return; }
        foreach (EventDef ev in SeasonalEvents.Data.events)
        {
            // One kit per event, even when none of its decorations apply to this camp.
            BuildKit k = new BuildKit { Key = KeyPrefix + ev.id, Group = KeyPrefix + ev.id };
            foreach (EventDecor d in ev.decorations)
            {
                if (d == null || string.IsNullOrEmpty(d.p) || !Applies(d, campId)) { continue; }
                Footprint f = d.building == null ? null : cb.Footprints.FirstOrDefault(f => f.Id == d.building);
                // The NPC match is by spot id first, then by the first spot with no id whose role
                // equals the name.
                NpcSpot npc = d.npc == null ? null : cb.Spots.FirstOrDefault(s => s.Id == d.npc) ?? cb.Spots.FirstOrDefault(s => s.Id == null && s.Role == d.npc);
                // A building wins over an NPC spot. The offset is taken in the footprint's frame,
                // with y measured from its floor.
                if (f != null) { k.Push(f.Center, f.Yaw); k.Prop(d.p, new Vector3(d.x, f.Floor + d.y, d.z), d.yaw); k.Pop(); }
                else if (npc != null && npc.Building != null) { k.Push(npc.Pos, npc.Facing); k.Prop(d.p, new Vector3(d.x, d.y, d.z), d.yaw); k.Pop(); }
                else if (npc != null)
                {
                    // For a spot outside any building, the x/z offset is turned by the spot's
                    // facing and the prop sits on the ground there plus y. The shaper's height is
                    // used when there is a shaper.
                    Vector3 world = npc.Pos + Quaternion.Euler(0f, npc.Facing, 0f) * new Vector3(d.x, 0f, d.z);
                    float g = cb.Shaper != null ? cb.Shaper.Height(world.x, world.z) : world.y;
                    k.GroundProp(d.p, new Vector3(world.x, g + d.y, world.z), g, d.yaw + npc.Facing);
                }
                else
                {
                    // This warns only when a building or spot was named but not found. Plain
                    // origin placement is silent.
                    if ((d.building != null || d.npc != null)) { Plugin.Log.LogWarning($"Events: {ev.id} decoration {d.p} at {campId}: no {(d.building != null ? "building " + d.building : "NPC spot " + d.npc)} in the plan; placed from the camp's origin"); }
                    // The offset from the origin is not rotated.
                    Vector3 world = cb.Origin + new Vector3(d.x, 0f, d.z);
                    float g = cb.Shaper != null ? cb.Shaper.Height(world.x, world.z) : TerrainShaper.BaseHeight(world.x, world.z);
                    k.GroundProp(d.p, new Vector3(world.x, g + d.y, world.z), g, d.yaw);
                }
            }
            // Pieces that were placed are kept even when some prefabs are missing.
            cb.Pieces.AddRange(k.Pieces);
            if (k.Missing.Count > 0)
            {
                List<string> all;
                if (!Missing.TryGetValue(ev.id, out all)) { Missing[ev.id] = all = new List<string>(); }
                // Each missing prefab is listed once per event, however many camps report it.
                foreach (string p in k.Missing) { if (!all.Contains(p)) { all.Add(p); } }
                Plugin.Log.LogWarning($"Events: {ev.id} decorations at {campId}: missing prefabs {string.Join(", ", k.Missing.ToArray())}");
            }
        }
    }

    // Admin: the camp id, its error and wanted flag, and one row per placed decoration (set, prop, id, position, visible, built, queued).
    public static object Describe(CampBuilder.State st)
    {
        // A null state or build yields an empty decoration list.
        List<PieceSpec> own = (st?.Build?.Pieces ?? new List<PieceSpec>()).Where(p => IsEventKey(p.Group)).ToList();
        // Positions are rounded to one decimal, so 12.34 shows as 12.3.
        return new { camp = st?.Camp?.Id, error = st?.Error, wanted = st?.Wanted ?? false,
            decorations = own.Select(p => new { set = p.Group.Substring(KeyPrefix.Length), prop = p.Prefab, id = p.Key, x = Mathf.Round(p.Pos.x * 10f) / 10f, y = Mathf.Round(p.Pos.y * 10f) / 10f, z = Mathf.Round(p.Pos.z * 10f) / 10f, visible = CampBuilder.Visible(p), built = p.Go != null, queued = p.Queued }).ToArray() };
    }

    // The prefabs that could not be placed, per event, merged across camps.
    public static readonly Dictionary<string, List<string>> Missing = new Dictionary<string, List<string>>();
}
