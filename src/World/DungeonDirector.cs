using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using ValheimMMO.Dungeons;

namespace ValheimMMO.World {
  // Puts one Champion in a dungeon, shortly after someone walks into it.
  //
  // A dungeon is a Location whose interior is made of DungeonGenerator
  // rooms; a cave is a Location with an interior of its own and no
  // generator. A creature belongs to the place when it lies inside its
  // reach and nearer to its anchor than to any other generated interior
  // or Location interior.
  public static class DungeonDirector {
    /// <summary>
    /// Key in the player's custom data, so the record is per character. The value is the done keys
    /// joined with ';'.
    /// </summary>
    internal const string KeyDungeons = "ValheimMMO.ChampionDungeons";

    // How far around the player creatures are looked for.
    private const float SearchRadius = 60f;
    /// <summary>
    /// Generated interiors and caves sit above this height; anything lower is the open world.
    /// </summary>
    private const float InteriorHeight = 1000f;
    private const float CheckInterval = 3f;

    /// <summary>
    /// Shared scratch list; Select clears it before every fill.
    /// </summary>
    private static readonly List<Character> Buffer = new List<Character>();
    /// <summary>
    /// This starts at zero, so the first tick always checks.
    /// </summary>
    private static float _nextCheck;

    // Checked every few seconds; each dungeon gets its Champion once per
    // character.
    public static void Tick() {
      if (Time.time < _nextCheck)
        return;
      // Scheduled before the early returns, so a failed check still waits the full 3 seconds.
      _nextCheck = Time.time + CheckInterval;

      Player player = Player.m_localPlayer;
      if (player == null || !player.InInterior())
        return;

      // A basement is your home, not a dungeon.
      if (Building.Basements.IsBasement(player.transform.position))
        return;

      Location location = Location.GetLocation(player.transform.position);
      HashSet<string> done = LoadDone(player);
      // Returns early, before the scene search, when this place already has its Champion.
      if (location != null && done.Contains(DungeonKey(location.transform.position)))
        return;

      Pick pick = Select(player, location);
      // Nothing is recorded when no creature qualifies, so the place is tried again on a later
      // check.
      if (pick.Kind == "none" || pick.Candidates.Count == 0)
        return;
      // This key can differ from the one above: with no Location, the generator's position is
      // used.
      if (done.Contains(pick.Key))
        return;

      // With ints, Random.Range excludes the upper bound, so every candidate can be drawn.
      Character target = pick.Candidates[Random.Range(0, pick.Candidates.Count)];
      MobLevels.RequestRank(target, MobRank.Champion);

      done.Add(pick.Key);
      // Keys hold a comma but never ';', so the joined string splits back cleanly.
      player.m_customData[KeyDungeons] = string.Join(";", done);
      player.Message(MessageHud.MessageType.Center,
        "A Champion stirs in the depths...");
      Plugin.Log.LogInfo(
        $"Promoted {target.name} to Champion in {pick.Kind} {pick.Key}");
    }

    // What would happen here, and why, for inspection.
    public static object Inspect() {
      Player player = Player.m_localPlayer;
      if (player == null)
        return new { player = "no local player" };

      Location location = Location.GetLocation(player.transform.position);
      Pick pick = Select(player, location);
      HashSet<string> done = LoadDone(player);
      // done is false when there is no key, that is, outside any dungeon or cave.
      return new {
        inside = player.InInterior(),
        kind = pick.Kind,
        name = pick.Name,
        key = pick.Key,
        done = pick.Key != null && done.Contains(pick.Key),
        anchor = pick.Anchor.ToString("F0"),
        reach = pick.Reach,
        candidates = pick.Candidates
          .Select(c => new { name = c.name, level = c.GetLevel(),
                             at = c.transform.position.ToString("F0") })
          .ToList(),
        rejected = pick.Rejected,
      };
    }

    // Which dungeon you are in and who would be promoted, with a count of
    // the creatures refused for each reason.
    public class Pick {
      // Kind: "dungeon", "cave" or "none". Name is the generator's name in
      // a dungeon, the Location's own name in a cave, null when none.
      public string Kind = "none";
      public string Name;
      public readonly List<Character> Candidates = new List<Character>();
      public readonly Dictionary<string, int> Rejected =
        new Dictionary<string, int>();
      public Vector3 Anchor;
      public float Reach;
      // Map X, Z of the Location's marker: survives save/load, unlike the
      // instance name on anything generated, and says which dungeon it is.
      public string Key;

      public void Reject(string why) {
        Rejected.TryGetValue(why, out var n);
        Rejected[why] = n + 1;
      }
    }

    // Decides which dungeon or cave the player is in, and who there could
    // be promoted.
    public static Pick Select(Player player, Location location) {
      Pick pick = new Pick();

      Vector3 pp = player.transform.position;
      // Interiors sit above the world, and a basement is not a dungeon.
      if (pp.y <= InteriorHeight || Building.Basements.IsBasement(pp))
        return pick;

      // Every generated interior in the loaded world, and the one the
      // player stands in.
      List<DungeonGenerator> generators = UnityEngine.Object
        .FindObjectsOfType<DungeonGenerator>()
        .Where(g => g != null && g.transform.position.y > InteriorHeight)
        .ToList();
      // The player's dungeon is the nearest generator within 300 m of height and within its reach
      // across the map.
      DungeonGenerator mine = generators
        .Where(g => Mathf.Abs(pp.y - g.transform.position.y) < 300f
                    && Utils.DistanceXZ(pp,
                        g.transform.position) < Reach(g))
        .OrderBy(g => Utils.DistanceXZ(pp, g.transform.position))
        .FirstOrDefault();

      List<Vector3> otherSpots = new List<Vector3>();
      System.Func<Vector3, bool> inThis;

      if (mine != null) {
        Vector3 anchor = mine.transform.position;
        float reach = Reach(mine);

        pick.Kind = "dungeon";
        pick.Name = mine.name;
        pick.Anchor = anchor;
        pick.Reach = reach;

        otherSpots.AddRange(generators.Where(o => o != mine)
          .Select(o => o.transform.position));
        // DistanceXZ ignores height, so the 5000 lift plays no part in the nearest-spot test. Only
        // the 300 m height test uses an anchor's height.
        otherSpots.AddRange(OtherLocations(location)
          .Select(l => l.transform.position + Vector3.up * 5000f));

        // A creature belongs here only if it is strictly nearer across the map to this anchor than
        // to every other spot. A tie goes to neither, and with no other spots the last test
        // passes.
        inThis = p => p.y > InteriorHeight
          && Mathf.Abs(p.y - anchor.y) < 300f
          && Utils.DistanceXZ(p, anchor) < reach
          && otherSpots.All(o =>
            Utils.DistanceXZ(p, o) > Utils.DistanceXZ(p, anchor));

        // Using the Location's marker when there is one keeps the key the same across save and
        // load.
        pick.Key = location != null
          ? DungeonKey(location.transform.position)
          : DungeonKey(anchor);
      } else if (location != null && location.m_hasInterior
                 && location.m_generator == null
                 && location.GetComponentInChildren<
                   DungeonGenerator>(true) == null) {
        // A cave: the Location's own interior reach, or its interior
        // radius with a margin when that is unknown.
        Vector3 position = location.transform.position;
        Vector3 anchor = position + Vector3.up * 5000f;
        // Zero or less means the reach is unknown. An interior radius of 20 then gives 28.
        float reach = LocationReset.InteriorReachOf(location);
        if (reach <= 0f)
          reach = location.m_interiorRadius + 8f;

        pick.Kind = "cave";
        pick.Name = location.name;
        pick.Anchor = anchor;
        pick.Reach = reach;

        otherSpots.AddRange(generators.Select(o => o.transform.position));
        otherSpots.AddRange(OtherLocations(location)
          .Select(l => l.transform.position + Vector3.up * 5000f));

        inThis = p => p.y > InteriorHeight
          && Mathf.Abs(p.y - anchor.y) < 300f
          && Utils.DistanceXZ(p, position) < reach
          && otherSpots.All(o =>
            Utils.DistanceXZ(p, o) > Utils.DistanceXZ(p, anchor));

        pick.Key = DungeonKey(position);
      } else {
        return pick;
      }

      // Clearing matters because the shared buffer still holds the previous call's creatures.
      Buffer.Clear();
      Character.GetCharactersInRange(pp, SearchRadius, Buffer);
      foreach (Character c in Buffer) {
        // Players are skipped without being counted among the refused.
        if (c == null || c.IsPlayer())
          continue;
        // Only the first failing reason is counted, so each creature adds one to exactly one
        // tally.
        if (c.IsBoss())
          pick.Reject("boss");
        else if (c.IsTamed())
          pick.Reject("tamed");
        else if (c.IsDead())
          pick.Reject("dead");
        else if (!c.InInterior())
          pick.Reject("not interior");
        else if (MobLevels.IsSummoned(c))
          pick.Reject("summoned");
        // A designed dungeon raises its own Champion.
        else if (DungeonMobs.IsDungeonMob(c))
          pick.Reject("designed dungeon");
        else if (!inThis(c.transform.position))
          pick.Reject("other interior");
        else
          pick.Candidates.Add(c);
      }

      return pick;
    }

    // A dungeon's own footprint, from its generator's zone size plus a
    // margin.
    private static float Reach(DungeonGenerator g) {
      // A 64 by 64 zone gives 64 × 0.75 + 10 = 58.
      return Mathf.Max(g.m_zoneSize.x, g.m_zoneSize.z) * 0.75f + 10f;
    }

    // The other Locations in the world that have no generated interior.
    private static IEnumerable<Location> OtherLocations(Location mine) {
      // Locations with a generator are left out; their generators already count as other spots.
      // FindObjectsOfType finds only active objects.
      return UnityEngine.Object.FindObjectsOfType<Location>()
        .Where(l => l != null && l != mine
                    && l.GetComponentInChildren<DungeonGenerator>(true) == null);
    }

    private static string DungeonKey(Vector3 pos) {
      // Rounded to whole metres: a marker at (1234.6, 30, -87.2) gives "1235,-87".
      return $"{Mathf.RoundToInt(pos.x)},{Mathf.RoundToInt(pos.z)}";
    }

    private static HashSet<string> LoadDone(Player player) {
      if (!player.m_customData.TryGetValue(KeyDungeons, out var raw))
        return new HashSet<string>();
      // Empty pieces from an empty value or a trailing ';' are dropped, and duplicates collapse.
      return new HashSet<string>(
        raw.Split(new[] { ';' }).Where(k => k.Length > 0));
    }

    /// <summary>
    /// Every dungeon can then raise a Champion again for this character.
    /// </summary>
    public static void Reset(Player player) {
      player.m_customData.Remove(KeyDungeons);
    }
  }
}
