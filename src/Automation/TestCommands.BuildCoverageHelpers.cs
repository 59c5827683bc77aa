using System.Linq;
using UnityEngine;
using ValheimMMO.Npcs;
using ValheimMMO.Quests;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Automation
{
  // Helpers of the build coverage (TestCommands.BuildCoverage.cs): a camp's kind,
  // the camp state at a point, heat-source details and the camp NPC roster.
  public static partial class TestCommands
  {
    /// <summary>A camp's kind from its id, as CampBuilder and Camps tell them apart; null for no camp.</summary>
    private static CampKind? KindOf(Camps.Camp camp)
    {
      if (camp == null) return null;
      if (CampBuilder.IsBandit(camp.Id)) return CampKind.Bandit;
      if (CampBuilder.IsTraderCamp(camp.Id)) return CampKind.Trader;
      return Camps.IsTown(camp.Id) ? CampKind.Town : CampKind.Outpost;
    }

    /// <summary>The expanded camp (bandit and trader sites included) whose build radius holds the point.</summary>
    private static CampBuilder.State CampStateAt(Vector3 at) =>
      CampBuilder.AllSites
        .Where(st => st.Build != null
          && Utils.DistanceXZ(st.Build.Origin, at) <= st.Build.Radius)
        .OrderBy(st => Utils.DistanceXZ(st.Build.Origin, at))
        .FirstOrDefault();

    /// <summary>The camp of the given kind (any kind when null) whose ward holds the point, nearest first.</summary>
    private static Camps.Camp AnsweringCamp(Vector3 at, CampKind? kind) =>
      Camps.All
        .Where(c => (kind == null || KindOf(c) == kind)
          && Utils.DistanceXZ(c.Position, at) < Camps.WardRadiusOf(c))
        .OrderBy(c => Utils.DistanceXZ(c.Position, at))
        .FirstOrDefault();

    /// <summary>The plug-in's own behaviours on an object and its parents (its runtime markers).</summary>
    private static string[] RuntimeTags(GameObject go) =>
      go.GetComponentsInParent<MonoBehaviour>(true)
        .Where(mb => mb != null && mb.GetType().Namespace != null
          && mb.GetType().Namespace.StartsWith("ValheimMMO"))
        .Select(mb => mb.GetType().Name).Distinct().ToArray();

    /// <summary>Whether the fireplace a heat area belongs to shows its high flame; null without one.</summary>
    private static bool? WarmthHighAt(Transform t)
    {
      var fire = t.GetComponentInParent<Fireplace>();
      if (fire == null || fire.m_enabledObjectHigh == null) return null;
      return fire.m_enabledObjectHigh.activeSelf;
    }

    /// <summary>A door piece's height as measured from its prefab; null for other pieces or a prefab not found.</summary>
    private static double? DoorHeight(string name)
    {
      var shape = PieceShape.Of(name);
      if (!shape.Found || shape.Name == null || !shape.Name.Contains("door")) return null;
      return System.Math.Round(shape.Size.y, 2);
    }

    /// <summary>Where a camp's build stands: failed, expanded but not spawned, or spawned.</summary>
    private static string StageOf(CampBuilder.State st) =>
      st.Build == null ? "failed"
      : st.Root == null ? "expanded"
      : st.Wanted ? "spawned" : "leaving";

    /// <summary>Where an NPC stands: its staged spot, else its camp centre plus its offsets.</summary>
    private static Vector3 NpcPosition(NpcDef n)
    {
      var camp = Camps.Get(string.IsNullOrEmpty(n.camp) ? "starter" : n.camp);
      if (camp == null)
        return CampBuilder.TrySpot(n, out var staged, out _) ? staged : Vector3.zero;
      return NpcSpawner.PositionOf(n, camp.Position);
    }

    /// <summary>The work seat an NPC's marker found: the station's name and where it stands.</summary>
    private static object CampNpcProof(CraftingStation station)
    {
      if (station == null) return null;
      var at = station.transform.position;
      return new
      {
        station = station.m_name,
        X = System.Math.Round(at.x, 1),
        Z = System.Math.Round(at.z, 1),
      };
    }

    /// <summary>What a spawned NPC body is doing (its NpcLife), and how far it is from its marker.</summary>
    private static object CampNpcLife(NpcEnvDebug env, QuestNpc body)
    {
      var life = body == null ? null : NpcLife.Of(body);
      if (life == null) return null;
      return new
      {
        state = life.State.ToString(),
        active = life.IsActive,
        ready = life.IsReady,
        radius = life.Radius,
        greetings = life.Greetings,
        wanders = life.Wanders,
        fromMarker = env == null ? (double?)null
          : System.Math.Round(Vector3.Distance(env.transform.position,
              body.transform.position), 1),
      };
    }

    /// <summary>The health of a body that has a Character; null for a plain NPC.</summary>
    private static double? BodyHealth(QuestNpc body)
    {
      var c = body.GetComponent<Character>();
      return c == null ? (double?)null : System.Math.Round(c.GetHealth(), 1);
    }
  }
}
