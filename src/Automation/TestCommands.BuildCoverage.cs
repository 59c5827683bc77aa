/*
 * Answers the build-related test commands: one method switches on a command name, reads optional
 * arguments from a JSON object and falls back to the default written beside each read. It then
 * queries the camp registry, the camp builder, vegetation clearing and Unity physics, and returns
 * an anonymous report through result with true. Most camp commands look a camp up by id and fall
 * back to "starter", while the bandit commands take the first site BanditSites yields for the
 * arguments. Commands that need a built camp throw InvalidOperationException carrying the state's
 * error text or "no such camp", and the vegetation commands also refuse to run anywhere but the
 * server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Npcs;
using ValheimMMO.Quests;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Automation
{
  // The build coverage, the grounding survey, the vegetation controls,
  // the bandit sites and the NPC roster.
  public static partial class TestCommands
  {
    /// <summary>
    /// Returns true with the report in result when cmd is one of these commands, and false with
    /// result still null for any other name, so a caller can pass the command on to another
    /// handler; exceptions thrown by argument casts or checks propagate to the caller.
    /// </summary>
    private static bool TryHandleBuilds(string cmd, JObject args,
      out object result)
    {
      result = null;
      switch (cmd)
      {
        // every camp the world knows: where it stands, what kind, its
        // form, its connections.
        case "build_status":
        {
          // A null filter selects every camp; otherwise the id must match exactly, so an unknown
          // id yields an empty array rather than an error.
          var only = (string)args["camp"];
          // Null when there is no local player, in which case every Distance below is null too.
          var from = Player.m_localPlayer == null
            ? (Vector3?)null : Player.m_localPlayer.transform.position;
          // Distance is measured on the ground plane only (x and z), so a camp on a hill 30 m up
          // and 40 m across reads 40, not 50; a camp with no flight graph entry reports an empty
          // Connects array.
          result = Camps.All.Where(camp => only == null || camp.Id == only)
            .Select(camp => new
            {
              camp.Id,
              What = camp.Name,
              Kind = KindOf(camp),
              Shape = CampBuilder.PlanName(camp.Id),
              Theme = CampBuilder.ThemeName(camp.Id),
              X = System.Math.Round(camp.Position.x, 1),
              Z = System.Math.Round(camp.Position.z, 1),
              Ground = System.Math.Round(camp.Position.y, 1),
              Distance = from == null ? (double?)null
                : System.Math.Round(Vector2.Distance(
                    new Vector2(camp.Position.x, camp.Position.z),
                    new Vector2(from.Value.x, from.Value.z)), 1),
              Connects = FlightNetwork.Graph.TryGetValue(camp.Id, out var join)
                ? join.ToArray() : new string[0],
            }).ToArray();
          return true;
        }
        // the heat areas in reach and what the local body stands in:
        // warmth, wet, cold, freezing, the weather and the roof.
        case "camp_warmth":
        {
          var me = Me;
          // The filter adds 40 m of slack to the radius, so with the default 300 an area up to 340
          // m away still qualifies.
          var radius = (float?)args["radius"] ?? 300f;
          var at = me.transform.position;
          // Areas are sorted nearest first and reduced to their transforms before Distinct, so
          // several heat areas on one object count once; the count limit, 10 by default, applies
          // after that.
          var camps = EffectArea.GetAllAreas()
            .Where(a => a != null && a.m_type == EffectArea.Type.Heat
              && Vector3.Distance(a.transform.position, at) <= radius + 40f)
            .OrderBy(a => Vector3.Distance(a.transform.position, at))
            .Select(a => a.transform).Distinct()
            .Take((int?)args["count"] ?? 10)
            .Select(t =>
            {
              // A camp state only counts when it has a Root; otherwise the area is reported
              // without a theme and its kind falls back to Ruin when KindOf yields null.
              var camp = CampStateAt(t.position);
              var status = camp?.Root != null
                ? camp.Camp : null;
              var kind = KindOf(status) ?? CampKind.Ruin;
              return new
              {
                t.name, Tags = RuntimeTags(t.gameObject),
                Theme = status == null ? null : CampBuilder.ThemeName(status.Id),
                Kind = kind, WarmthHigh = WarmthHighAt(t),
                X = System.Math.Round(t.position.x, 1),
                Z = System.Math.Round(t.position.z, 1),
                From = System.Math.Round(Vector3.Distance(t.position, at), 1),
              };
            }).ToArray();
          // Reach of a heat area is tested separately from the campfire status effect, because the
          // two can disagree.
          var here = EffectArea.IsPointInsideArea(at,
            EffectArea.Type.Heat, 1f);
          var seman = me.GetSEMan();
          // The roof flag is read by name from the player's m_underRoof field through Harmony's
          // Traverse, so it depends on that field existing under that name.
          result = new
          {
            camps,
            campfireReach = here != null,
            campfire = seman.HaveStatusEffect(SEMan.s_statusEffectCampFire),
            wet = seman.HaveStatusEffect(SEMan.s_statusEffectWet),
            cold = seman.HaveStatusEffect(SEMan.s_statusEffectCold),
            freezing = seman.HaveStatusEffect(SEMan.s_statusEffectFreezing),
            raining = EnvMan.IsWet(),
            weather = EnvMan.instance
              ? EnvMan.instance.GetCurrentEnvironment()?.m_name
              : null,
            roof = Traverse.Create(me).Field<bool>("m_underRoof").Value,
          };
          return true;
        }

        // the dry run an operator checks problems against before
        // pressing anything.
        case "build_validate":
          result = BuildValidate();
          return true;

        // The palette entries the survey kit reports. Defaults to the
        // meadow theme's chain plus the carpentry pieces; a caller
        // passes the names to survey others.
        case "build_shapes":
        {
          // Only a JSON array counts as a filter; anything else, such as a single string, falls
          // back to the meadow chain plus the four fixed pieces, with duplicates removed.
          var filter = args["prefabs"] as JArray;
          var names = filter != null
            ? filter.Select(p => (string)p).ToList()
            : Theme.Get("meadows").Chains()
              .Concat(new[] { "stone_wall_2x1", "stone_wall_1x1",
                "darkwood_roof_45", "darkwood_roof_top_45" }).Distinct()
              .ToList();
          // Each entry pairs the name with its shape description and its door height.
          result = names.Select(name => (object)new
          {
            name,
            mod = PieceShape.Of(name).Describe(),
            door = DoorHeight(name),
          }).ToArray();
          return true;
        }

        // preview one building at a point or in front of the player,
        // facing the player unless a yaw is given.
        case "build_place":
        {
          var me = Me;
          // The definition always carries the id "preview"; unset dimensions default to a 4 by 4
          // footprint, one row, a 45 pitch, no porch and 3 levels, while role, blueprint, openDoor
          // and forgeKey may stay null.
          var def = new BuildingDef
          {
            id = "preview", type = (string)args["type"] ?? "house",
            role = (string)args["role"],
            blueprint = (string)args["blueprint"],
            width = (int?)args["width"] ?? 4,
            depth = (int?)args["depth"] ?? 4,
            rows = (int?)args["rows"] ?? 1,
            pitch = (int?)args["pitch"] ?? 45,
            porch = (int?)args["porch"] ?? 0,
            levels = (int?)args["levels"] ?? 3,
            openDoor = (bool?)args["openDoor"],
            forgeKey = (string)args["forgeKey"],
          };
          // An explicit x needs a z beside it and leaves the height at 0; without one the site
          // lies 14 m, or the given distance, straight ahead of the player.
          var x = args["x"] != null
            ? new Vector3((float)args["x"], 0f, (float)args["z"])
            : me.transform.position
              + me.transform.forward * ((float?)args["distance"] ?? 14f);
          // The vector runs from the site back to the player and is flattened, so the default yaw
          // turns the building toward the player; the player must exist even when x and z are
          // given.
          var toward = me.transform.position - x;
          def.yaw = args["yaw"] != null
            ? (float)args["yaw"] : PieceShape.Heading(
            new Vector3(toward.x, 0f, toward.z));
          // Terrain shaping and allKeys are both on unless turned off; theme stays null when not
          // given.
          result = CampBuilder.Preview(def, x,
            (bool?)args["terrain"] ?? true,
            (bool?)args["allKeys"] ?? true,
            (string)args["theme"]);
          return true;
        }

        // retire preview copies.
        case "build_clear":
          // The id defaults to 0 and is handed to ClearPreviews as it stands; its return value is
          // reported as cleared.
          result = new { cleared = CampBuilder.ClearPreviews(
            (int?)args["id"] ?? 0) };
          return true;

        // the survey kit's own capture: write a camp's footprint to a
        // blueprint under the given name.
        case "build_capture":
        {
          var me = Me;
          // The point is chosen as in build_place; the capture radius defaults to 12 and the yaw
          // to 0.
          var at = args["x"] != null
            ? new Vector3((float)args["x"], 0f, (float)args["z"])
            : me.transform.position;
          // A missing name throws before anything is captured.
          var name = (string)args["name"]
            ?? throw new ArgumentException("name");
          result = Blueprints.Capture(at,
            (float?)args["radius"] ?? 12f, name,
            (float?)args["yaw"] ?? 0);
          return true;
        }

        // reset the camp builder and report the blueprint files it
        // draws on.
        case "build_rebuild":
          // The reset takes false; afterwards the report lists the embedded blueprint names and
          // the override directory.
          CampBuilder.Reset(false);
          result = new { reloaded = true,
            files = BuildFiles.EmbeddedNames(),
            overrides = BuildFiles.OverrideDir };
          return true;

        // the built pieces within reach of one point, counted by model
        // and by prefab.
        case "build_inspect":
        {
          // An explicit point has height 0, and the radius test below uses full 3D distance.
          var at = args["x"] != null
            ? new Vector3((float)args["x"], 0f, (float)args["z"])
            : Me.transform.position;
          var radius = (float?)args["radius"] ?? 20f;
          // Only pieces with a live game object are collected, from every builder state that has a
          // build.
          var pieces = CampBuilder.All
            .Where(state => state.Build != null)
            .SelectMany(state => state.Build.Pieces)
            .Where(piece => piece.Go != null
              && Vector3.Distance(piece.Go.transform.position, at)
              <= radius).ToList();
          // byModel groups by the resolved model and falls back to the prefab name when Resolve
          // gives null; cleared sums the Cleared count of each state owning at least one counted
          // piece.
          result = new
          {
            count = pieces.Count,
            byModel = pieces.GroupBy(piece => PieceShape.Resolve(piece.Prefab) ?? piece.Prefab)
              .OrderByDescending(group => group.Count())
              .ToDictionary(group => group.Key, group => group.Count()),
            byPrefab = pieces.GroupBy(piece => piece.Prefab)
              .ToDictionary(group => group.Key, group => group.Count()),
            placed = pieces.Count(piece => piece.Go != null),
            cleared = CampBuilder.All.Where(state => state.Build != null
              && state.Build.Pieces.Intersect(pieces).Any()).Sum(state => state.Cleared),
          };
          return true;
        }

        // where the given points lie from the camp's origin.
        case "camp_field":
        {
          // The camp id defaults to "starter"; a camp without a shaper throws, because every point
          // below is measured through it.
          var state = CampBuilder.Get(Camps.Get((string)args["camp"]
            ?? "starter"));
          if (state?.Build?.Shaper == null)
            throw new InvalidOperationException(
              state?.Error ?? "no such camp");
          var o = state.Build.Origin;
          result = ((JArray)args["points"]).Select(p =>
          {
            var x = (float)p["x"];
            var z = (float)p["z"];
            // Both offsets are signed and distance is their hypotenuse, so 3 m forward and 4 m
            // abeam reads 5; sees is filled only when a non-null sight kind is given, looking from
            // the shaper's ground height at that point.
            var frontage = state.Build.Shaper.SignedFrontage(x, z);
            var beside = state.Build.Shaper.SignedOffset(x, z);
            return new
            {
              forward = System.Math.Round(frontage, 1),
              abeam = System.Math.Round(beside, 1),
              distance = System.Math.Round(System.Math.Sqrt(frontage * frontage
                + beside * beside), 1),
              sees = p["sight"] == null || p["sight"].Type == JTokenType.Null ? null
                : AnsweringCamp(new Vector3(x,
                    state.Build.Shaper.Height(x, z), z),
                  p["sight"].ToObject<CampKind?>())?.Name,
            };
          }).ToArray();
          return true;
        }

        // Ground continuity, reported beside the depth.
        case "camp_smoothness":
          result = CampSmoothness(CampBuilder.Get(
            Camps.Get((string)args["camp"] ?? "starter")));
          return true;

        // Whether the build stands on its ground: every free-standing
        // piece tested for gaps and sinking.
        case "camp_grounding":
          // The thresholds default to a 40-piece limit, a 0.25 m gap and 0.6 m of sinking.
          result = CampGrounding(CampBuilder.Get(
              Camps.Get((string)args["camp"] ?? "starter")),
            (int?)args["limit"] ?? 40,
            (float?)args["gap"] ?? 0.25f,
            (float?)args["sunk"] ?? 0.6f);
          return true;

        // Door reachability: for each built piece, the lowest overhead
        // over the standing lanes around it, and what a player-sized
        // capsule walking in or out meets first; then the clearance
        // under each door group.
        case "build_doors":
        {
          var state = CampBuilder.Get(Camps.Get((string)args["camp"]
            ?? "starter"));
          if (state?.Build == null)
            throw new InvalidOperationException(
              state?.Error ?? "no such camp");
          // With the default threshold of 99, any piece that finds an overhead at all is reported.
          var below = (float?)args["below"] ?? 99f;
          var made = new List<KeyValuePair<float, object>>();
          foreach (var piece in state.Build.Pieces.Where(p => p.Go != null))
          {
            var at = piece.Go.transform.position;
            var forward = piece.Go.transform.forward;
            var right = piece.Go.transform.right;
            // the corridor answer: the nearest overhead over the
            // standing lanes of this piece, named by its build root.
            var nearest = 99f;
            string domain = null;
            float[] aim = null;
            // Three lanes (-0.4, 0 and 0.4 across) by thirteen steps (-1.5 to 1.5 along, every
            // 0.25) give 39 sample points; the 0.41 and 1.51 bounds keep the last step despite
            // float drift.
            for (var lane = -0.4f; lane <= 0.41f; lane += 0.4f)
              for (var u = -1.5f; u <= 1.51f; u += 0.25f)
              {
                var along = at + right * lane + forward * u;
                var origin = new Vector3(along.x, at.y + 0.6f, along.z);
                // The floor is the nearest hit 3 m down from 0.6 m above the piece that neither
                // belongs to the piece nor slopes more than 35 degrees; a sample with no such
                // floor is skipped.
                var floors = Physics.RaycastAll(origin, Vector3.down, 3f,
                  -1, QueryTriggerInteraction.Ignore);
                var floor = float.NaN;
                foreach (var h in floors.OrderBy(h => h.distance))
                  if (!h.collider.transform.IsChildOf(piece.Go.transform)
                    && Vector3.Angle(h.normal, Vector3.up) <= 35f)
                  {
                    floor = h.point.y;
                    break;
                  }
                if (float.IsNaN(floor)) continue;
                // The upward cast starts 0.1 m above the floor and takes only its first foreign
                // hit; adding the 0.1 back gives the height above the floor, and only a lower one
                // than the best so far replaces it.
                var lane2 = new Vector3(along.x, floor + 0.1f, along.z);
                foreach (var h in Physics.RaycastAll(lane2, Vector3.up, 4f,
                    -1, QueryTriggerInteraction.Ignore)
                    .OrderBy(h => h.distance))
                {
                  if (h.collider.transform.IsChildOf(piece.Go.transform))
                    continue;
                  var distance = h.distance + 0.1f;   // floor-to-floor
                  if (distance >= nearest) break;
                  nearest = distance;
                  var domainPiece = h.collider.transform;
                  // The climb stops at a direct child of the camp root, at an object named with
                  // the ValheimMMO prefix, or at the top of the hierarchy, so the report names the
                  // build root rather than a collider.
                  while (domainPiece.parent != null
                    && domainPiece.parent != state.Root?.transform
                    && !domainPiece.name.StartsWith("ValheimMMO"))
                    domainPiece = domainPiece.parent;
                  domain = domainPiece.name;
                  // Records the lane and the along-offset of the sample that gave the lowest
                  // overhead.
                  aim = new[] { (float)System.Math.Round(lane, 1),
                    (float)System.Math.Round(u, 2) };
                  break;
                }
              }
            // the hull answer: the player's own capsule cast from two
            // metres either side of the piece towards it.
            string blocker = null;
            // Without a player or a capsule collider the hull check is skipped, blocker stays null
            // and high is null.
            var me = Me != null ? Me.GetComponent<CapsuleCollider>() : null;
            if (me != null)
            {
              foreach (var side in new[] { 1f, -1f })
              {
                // Side 1 starts 2 m behind the piece and casts forward ("in"); side -1 starts 2 m
                // in front and casts back ("out"). A side with no ground within 3 m below is
                // skipped.
                var centre = at - forward * 2f * side;
                if (!Physics.Raycast(
                      new Vector3(centre.x, at.y + 0.6f, centre.z),
                      Vector3.down, out var ground, 3f,
                      -1, QueryTriggerInteraction.Ignore)) continue;
                // The capsule is 95% of the player's radius, with its sphere centres reach above
                // and below a centre set half a height plus 5 cm above the ground; for a height of
                // 1.8 and a radius of 0.4 that is reach 0.5 and a centre 0.95 m up.
                var radius = me.radius * 0.95f;
                var reach = Mathf.Max(0f, me.height * 0.5f - me.radius);
                var hull = new Vector3(centre.x,
                  ground.point.y + 0.05f + me.height * 0.5f, centre.z);
                foreach (var h in Physics.CapsuleCastAll(
                    hull - Vector3.up * reach, hull + Vector3.up * reach,
                    radius, forward * side, 4f,
                    -1, QueryTriggerInteraction.Ignore)
                    .OrderBy(h => h.distance))
                {
                  // Hits on the piece or the player are ignored, and so are zero-distance hits,
                  // which Unity reports for colliders already overlapping at the start; the text
                  // gives the hit's height above the ground.
                  if (!h.collider.transform.IsChildOf(piece.Go.transform)
                    && !h.collider.transform.IsChildOf(Me.transform)
                    && h.distance > 0f)
                  {
                    var p = h.collider.transform;
                    while (p.parent != null
                      && p.parent != state.Root?.transform
                      && !p.name.StartsWith("ValheimMMO")) p = p.parent;
                    blocker = string.Format(
                      "{0} at {1:0.00} m ({2})", p.name,
                      h.point.y - ground.point.y, side > 0 ? "in" : "out");
                    break;
                  }
                }
                // The "in" side runs first, and the first blocker found ends the check.
                if (blocker != null) break;
              }
            }
            // A piece is listed when its overhead is under the threshold or its hull was blocked,
            // keyed by the overhead for sorting.
            if (nearest < below || blocker != null)
              made.Add(new KeyValuePair<float, object>(nearest, new
              {
                group = piece.Group, prefab = piece.Prefab,
                surface = System.Math.Round(nearest, 2),
                lane = domain,
                aim,                               // [lane, metres out]
                hull = blocker ?? "clear",
                high = me != null
                  ? new[] { me.height, me.radius } : null,
              }));
          }
          // the clearance under each door group: how far the group's
          // free pieces stand above the ground beneath them, the lowest
          // of it.
          var doorGroups = new HashSet<string>(state.Build.Pieces
            .Where(p => p.Go != null && p.Prefab.Contains("door"))
            .Select(p => p.Group));
          // Only the free-standing members of those groups are measured; each collider's bottom is
          // probed with a ray cast from 5 cm below it, up to 6 m down.
          foreach (var doorGroup in state.Build.Pieces
            .Where(p => p.Go != null && !p.Grounded
              && doorGroups.Contains(p.Group))
            .GroupBy(p => p.Group))
          {
            var suspension = 99f;
            foreach (var member in doorGroup)
              foreach (var c in member.Go.GetComponentsInChildren<Collider>())
              {
                var bounds = c.bounds;
                if (Physics.Raycast(new Vector3(bounds.center.x,
                      bounds.min.y - 0.05f, bounds.center.z),
                    Vector3.down, out var ground, 6f,
                    -1, QueryTriggerInteraction.Ignore))
                  suspension = Mathf.Min(suspension,
                    bounds.min.y - ground.point.y);
              }
            // A group with no ground hit keeps the 99 sentinel and is left out; 2 m or more reads
            // clear, so a 1.7 m gap reads "too low".
            if (suspension < 99f)
              made.Add(new KeyValuePair<float, object>(suspension,
                new { group = doorGroup.Key, prefab = "(open front)",
                  surface = System.Math.Round(suspension, 2),
                  lane = "beam",
                  hull = suspension >= 2f ? "clear" : "too low" }));
          }
          // Piece and door-group entries are merged and sorted by their key, lowest clearance
          // first.
          result = made.OrderBy(p => p.Key).Select(p => p.Value).ToArray();
          return true;
        }

        // Finished terrain against the build's walkable height.
        case "build_terrain":
          result = BuildTerrain(
            CampBuilder.Get(Camps.Get((string)args["camp"] ?? "starter")));
          return true;

        // Bandit sites and the state of each.
        case "bandit_status":
        {
          // Here distance is the full 3D distance, not the ground-plane distance used by
          // build_status.
          var from = Player.m_localPlayer == null
            ? (Vector3?)null : Player.m_localPlayer.transform.position;
          result = BanditSites(args).Select(camp =>
          {
            // A site the builder has no state for reports "never seen" and zero counts; live is
            // true only when the build has a shaper.
            var state = CampBuilder.Get(camp);
            return new
            {
              camp.Id, X = camp.Position.x, Z = camp.Position.z,
              ground = camp.Position.y,
              distance = from == null ? null
                : (float?)Vector3.Distance(from.Value, camp.Position),
              state = state == null ? "never seen" : StageOf(state),
              pieces = state?.Build?.Pieces.Count ?? 0,
              placed = state?.Build?.Pieces.Count(p => p.Go != null) ?? 0,
              cleared = state?.Cleared ?? 0,
              live = state?.Build?.Shaper != null,
              detail = state?.Error,
            };
          }).ToArray();
          return true;
        }

        // the two level surveys on the nearest bandit camp.
        case "bandit_grounding":
          // First throws when BanditSites yields no site, so every bandit survey fails outright
          // without one.
          result = CampGrounding(
            CampBuilder.Get(BanditSites(args).First()),
            (int?)args["limit"] ?? 40,
            (float?)args["gap"] ?? 0.25f,
            (float?)args["sunk"] ?? 0.6f);
          return true;

        // The terrain survey, run on the same first bandit site.
        case "bandit_terrain":
          result = BuildTerrain(
            CampBuilder.Get(BanditSites(args).First()));
          return true;

        // where the men of the nearest bandit camp stand.
        case "bandit_spots":
          // Also uses the first site, throwing when there is none.
          result = BanditSpots(BanditSites(args).First());
          return true;

        // vegetation around the nearest bandit camp: cut it when asked,
        // then count what is left.
        case "bandit_vegetation":
        {
          var state = CampBuilder.Get(BanditSites(args).First());
          if (state?.Build == null)
            throw new InvalidOperationException(
              state?.Error ?? "no such camp");
          // The camp check runs before the server check, so a missing camp is reported even on a
          // client.
          if (ZNet.instance == null || !ZNet.instance.IsServer())
            throw new InvalidOperationException(
              "the world lives on the server: ask the server");
          // Cutting happens only when clear is exactly true; the counts are taken afterwards, so
          // remaining reflects what the cut left.
          var cut = (bool?)args["clear"] == true
            ? VegetationClearing.Clear(state.Build) : 0;
          var counts = VegetationClearing.Count(state.Build);
          result = new
          {
            camp = state.Camp.Id,
            cut,
            cleared = state.Cleared,
            remaining = counts.Values.Sum(),
            counts,
            radius = state.Build.ClearRadius,
          };
          return true;
        }

        // the same for a named camp, with the radius kept clear of
        // cutting.
        case "build_vegetation":
        {
          var state = CampBuilder.Get(
            Camps.Get((string)args["camp"] ?? "starter"));
          if (state?.Build == null)
            throw new InvalidOperationException(
              state?.Error ?? "no such camp");
          if (ZNet.instance == null || !ZNet.instance.IsServer())
            throw new InvalidOperationException(
              "the world lives on the server: ask the server");
          // Cuts and counts as for the bandit camp; the report adds the keep radius.
          var cut = (bool?)args["clear"] == true
            ? VegetationClearing.Clear(state.Build) : 0;
          var counts = VegetationClearing.Count(state.Build);
          result = new
          {
            camp = state.Camp.Id,
            cut,
            cleared = state.Cleared,
            remaining = counts.Values.Sum(),
            counts,
            radius = state.Build.ClearRadius,
            keep = state.Build.KeepRadius,
          };
          return true;
        }

        // the NPC roster: the quest NPCs plus those the non-bandit
        // camps declare, with the spawned body of each.
        case "build_npcs":
        {
          // Spawned quest NPCs whose names carry the human roster prefix are left out of the
          // bodies matched below.
          var spawned = UnityEngine.Object.FindObjectsOfType<QuestNpc>().Where(
            n => !n.name.StartsWith(ValheimMMO.Humans.HumanRoster.PrefabPrefix)).ToList();
          // The roster is every quest-database NPC plus the flight master of each camp whose kind
          // is not Bandit.
          var defs = QuestManager.Db.npcs.Concat(Camps.All
            .Where(c => KindOf(c) != CampKind.Bandit).Select(c => c.FlightMaster))
            .ToList();
          result = defs.Select(n =>
          {
            var position = NpcPosition(n);
            var spot = CampBuilder.SpotOf(n, out _);
            // The nearest camp is searched with no distance limit, so camp is null only when no
            // camp is returned at all.
            var camp = Camps.NearestCamp(position, float.MaxValue);
            // The debug component is matched by a "ValheimMMO_" plus id name prefix, taking the
            // one nearest the NPC's position.
            var env = UnityEngine.Object.FindObjectsOfType<NpcEnvDebug>()
              .Where(e => e.gameObject.name.StartsWith(
                "ValheimMMO_" + n.id))
              .OrderBy(e => Vector3.Distance(e.transform.position,
                position))
              .FirstOrDefault();
            // The body is the spawned NPC with the same definition id that stands nearest the
            // NPC's position, or null when none is spawned.
            var far = spawned.Where(s => s.Def?.id == n.id)
              .OrderBy(s => Vector3.Distance(s.transform.position,
                position))
              .FirstOrDefault();
            return new
            {
              n.id, n.name, occupation = n.title, camp = camp?.Id,
              role = CampBuilder.RoleOf(n), station = spot?.Building, stationRef = spot?.Index,
              X = position.x, Z = position.z,
              atCamp = camp == null ? null : (float?)(Vector3.Distance(position,
                camp.Position) - Camps.WardRadiusOf(camp)),
              seat = CampNpcProof(env?.station),
              life = CampNpcLife(env, far),
              wants = env?.Available,
              Body = far == null ? null : new
              {
                X = far.transform.position.x,
                Z = far.transform.position.z,
                Ground = far.transform.position.y,
                health = BodyHealth(far),
                barehanded = far.GetComponent<Humanoid>()?.GetCurrentWeapon()?.m_shared.m_name ?? "fists",
                moving = far.GetComponent<Rigidbody>()?.linearVelocity.magnitude,
              },
            };
          }).ToArray();
          return true;
        }
      }
      // Reached only when no case matched, with result still null.
      return false;
    }
  }
}
