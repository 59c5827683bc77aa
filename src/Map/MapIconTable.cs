using System;
using System.Collections.Generic;
using ValheimMMO.Professions;
using UnityEngine;

namespace ValheimMMO.Map
{
    // The map's icon sheet, probed: every icon MapIcons makes (services, gathering nodes, pins,
    // camps, the map's own buttons and markers), built and described - its texture, its size and
    // what it was made from (the game's icon, the icon pack, or painted) - so missing art shows
    // up as a painted fallback in one list rather than on the map.
    public static class MapIconTable
    {
        static IEnumerable<KeyValuePair<string, Func<Sprite>>> Icons()
        {
            foreach (ServiceKind k in Enum.GetValues(typeof(ServiceKind)))
                yield return new KeyValuePair<string, Func<Sprite>>("service:" + k, () => MapIcons.Service(k));
            foreach (GatherProfession g in Enum.GetValues(typeof(GatherProfession)))
                yield return new KeyValuePair<string, Func<Sprite>>("gather:" + g, () => MapIcons.Gather(g));
            foreach (Minimap.PinType t in Enum.GetValues(typeof(Minimap.PinType)))
                yield return new KeyValuePair<string, Func<Sprite>>("pin:" + t, () => MapIcons.PinSprite(t));
            yield return new KeyValuePair<string, Func<Sprite>>("camp", MapIcons.CampIcon);
            yield return new KeyValuePair<string, Func<Sprite>>("pvp", MapIcons.PvpIcon);
            yield return new KeyValuePair<string, Func<Sprite>>("puzzle", MapIcons.PuzzleIcon);
            yield return new KeyValuePair<string, Func<Sprite>>("gatherOff", MapIcons.GatherOff);
            yield return new KeyValuePair<string, Func<Sprite>>("bigMapButton", MapIcons.BigMapButton);
            yield return new KeyValuePair<string, Func<Sprite>>("filterButton", MapIcons.FilterButton);
            yield return new KeyValuePair<string, Func<Sprite>>("compass", MapIcons.Compass);
            yield return new KeyValuePair<string, Func<Sprite>>("vanillaMarker", MapIcons.VanillaMarker);
            yield return new KeyValuePair<string, Func<Sprite>>("arrow", MapIcons.Arrow);
            yield return new KeyValuePair<string, Func<Sprite>>("me", MapIcons.Me);
            yield return new KeyValuePair<string, Func<Sprite>>("waypoint", MapIcons.Waypoint);
            yield return new KeyValuePair<string, Func<Sprite>>("ping", MapIcons.Ping);
            yield return new KeyValuePair<string, Func<Sprite>>("pinDanger", MapIcons.PinDanger);
            yield return new KeyValuePair<string, Func<Sprite>>("pinNote", MapIcons.PinNote);
            yield return new KeyValuePair<string, Func<Sprite>>("uiTarget", MapIcons.UiTarget);
            yield return new KeyValuePair<string, Func<Sprite>>("viewCone", MapIcons.ViewCone);
            yield return new KeyValuePair<string, Func<Sprite>>("bezel", MapIcons.Bezel);
        }

        /// <summary>Every icon: name, texture, size and source; an icon that fails to build says why.</summary>
        public static object Dump()
        {
            var rows = new List<object>();
            int missing = 0;
            foreach (var icon in Icons())
            {
                try
                {
                    Sprite s = icon.Value();
                    if (s == null) { missing++; rows.Add(new { name = icon.Key, missing = true }); continue; }
                    string texture = s.texture != null ? s.texture.name : null;
                    rows.Add(new
                    {
                        name = icon.Key,
                        sprite = s.name,
                        texture,
                        w = Mathf.RoundToInt(s.rect.width),
                        h = Mathf.RoundToInt(s.rect.height),
                        source = MapIcons.SourceOf(s.name) ?? MapIcons.SourceOf(texture)
                    });
                }
                catch (Exception e)
                {
                    missing++;
                    rows.Add(new { name = icon.Key, error = e.Message });
                }
            }
            return new { count = rows.Count, missing, icons = rows };
        }
    }
}
