/*
 * Keeps quest pins on the minimap in line with the local player's quest state, refreshing at most
 * once per second. Tick first builds a keyed set of wanted pins: quest givers, talk targets,
 * objective areas with their edge and spot dots, quest-run pins, bandit camps, and nearby kill
 * targets and pickables. It then removes pins whose key has gone and adds or moves the rest, so
 * the Pins dictionary is the state carried from one tick to the next. A Harmony postfix on
 * Pickable.Awake records pickables for the collect search. Icons are painted on first use and
 * cached, and giver icons in non-yellow colours are recoloured from the gold sprite.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.UI
{
  [HarmonyPatch]
  public static class QuestMarkers
  {
    /// <summary>
    /// Stays null until Bind runs, and Tick treats null as enabled because it only clears when the
    /// entry exists and is false.
    /// </summary>
    private static ConfigEntry<bool> _enabled;

    public static void Bind(ConfigFile config)
    {
      _enabled = ValheimMMO.Core.ServerConfig.Bind(config, "Hud", "QuestMarkers", true, "Quest givers, quest targets and nearby quest creatures and plants on the minimap and map. Off: no quest markers or quest-giver icons on this realm");
    }
    /// <summary>
    /// Time.time before which Tick returns at once.
    /// </summary>
    private static float _next;
    /// <summary>
    /// Keys carry a prefix per source (npc:, area:, edge:, obj:, quest:, bandits:, mob:, pick:) and
    /// must stay the same across ticks, so an existing pin is moved rather than removed and
    /// re-added.
    /// </summary>
    private static readonly Dictionary<string, Minimap.PinData> Pins = new Dictionary<string, Minimap.PinData>();
    /// <summary>
    /// Grows with every pickable that wakes, and destroyed entries are pruned only when a collect
    /// objective is active.
    /// </summary>
    private static readonly List<Pickable> AllPickables = new List<Pickable>();

    [HarmonyPatch(typeof(Pickable), "Awake")]
    [HarmonyPostfix]
    private static void Pickable_Awake(Pickable __instance)
    {
      AllPickables.Add(__instance);
    }

    public static void Tick()
    {
      // Throttle: a call at time 10.3 sets _next to 11.3, and every call before then does nothing.
      if (Time.time < _next) return;
      _next = Time.time + 1f;
      Player player = Player.m_localPlayer;
      // With no player or minimap, or with markers switched off, every pin is removed instead of
      // being left stale.
      if (player == null || Minimap.instance == null || _enabled != null && !_enabled.Value)
      {
        Clear();
        return;
      }
      var want = new Dictionary<string, Want>();
      Vector3 me = player.transform.position;
      var state = Quests.QuestState.Get(player);
      foreach (var def in Quests.QuestManager.Db.npcs)
      {
        var m = Quests.QuestManager.MarkerFor(player, def.id);
        bool turnIn = Quests.QuestManager.IsTurnIn(m), offer = Quests.QuestManager.IsOffer(m);
        if (!turnIn && !offer) continue;
        Vector3? pos = Quests.QuestManager.NpcPosition(def);
        if (!pos.HasValue) continue;
        float d = Utils.DistanceXZ(pos.Value, me);
        // Turn-in is tested first, so an NPC that is both a turn-in and an offer gets the Ask
        // icon. Offers are shown only within GiverRange (250), while turn-ins are shown out to the
        // wider Guide distance.
        if (turnIn && d < Guide) want["npc:" + def.id] = new Want(pos.Value, Ask(m), def.name + ": hand in a quest");
        else if (offer && d < GiverRange) want["npc:" + def.id] = new Want(pos.Value, Bang(m), def.name + ": new quest");
      }
      // Talk targets are added only when no giver pin already holds that npc: key, so giver icons
      // win.
      foreach (var kv in state.Active)
      {
        Quests.QuestDef q = Quests.QuestManager.Get(kv.Key);
        if (q == null || Quests.QuestManager.IsComplete(player, q)) continue;
        for (int i = 0; i < q.objectives.Count; i++)
        {
          Quests.ObjectiveDef obj = q.objectives[i];
          if (obj.type != "talk") continue;
          if (Quests.QuestManager.Progress(player, q, i) >= obj.count) continue;
          Quests.NpcDef npc = Quests.QuestManager.TalkTarget(player, obj.target);
          Vector3? npos = Quests.QuestManager.NpcPosition(npc);
          if (npc == null || !npos.HasValue || Utils.DistanceXZ(npos.Value, me) > Guide) continue;
          if (!want.ContainsKey("npc:" + npc.id)) want["npc:" + npc.id] = new Want(npos.Value, Goal(), npc.name + ": " + q.title);
        }
      }
      foreach (var kv in state.Active)
      {
        Quests.QuestDef q = Quests.QuestManager.Get(kv.Key);
        if (q == null) continue;
        for (int i = 0; i < q.objectives.Count; i++)
        {
          Quests.ObjectiveDef obj = q.objectives[i];
          // Only objectives with world objects, or of type rescue, have an area to mark.
          if (!Quests.QuestAreas.HasObjects(obj) && obj.type != "rescue") continue;
          if (Quests.QuestManager.Progress(player, q, i) >= obj.count) continue;
          Quests.QuestAreas.Area area = Quests.QuestAreas.Get(q, i);
          if (area == null) continue;
          float ad = Utils.DistanceXZ(area.Center, me);
          if (ad > Guide) continue;
          // Combines quest id and objective index, so objective 2 of quest q1 gives "q1#2", one
          // key per objective.
          string ak = q.id + "#" + i;
          want["area:" + ak] = new Want(area.Center, AreaRing(), q.title + ": " + obj.label);
          // Within EdgeRange, EdgeDots points are spaced evenly on the area's circle: with 10
          // dots, e = 3 lies at a = 0.6π (108°) from the +X axis, at distance Radius from the
          // centre.
          if (ad < EdgeRange)
            for (int e = 0; e < EdgeDots; e++)
            {
              float a = e * 2f * Mathf.PI / EdgeDots;
              want["edge:" + ak + ":" + e] = new Want(area.Center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * area.Radius, Edge(), "");
            }
          // No spot can be within DotRange unless the player is within Radius + DotRange of the
          // centre: with radius 30, a player 110 away skips the spot scan.
          if (ad >= area.Radius + DotRange) continue;
          foreach (int s in Quests.QuestAreas.OpenSpots(player, q, i, area))
          {
            if (Utils.DistanceXZ(area.Spots[s], me) >= DotRange) continue;
            want["obj:" + ak + ":" + s] = new Want(area.Spots[s], ObjectDot(), "");
          }
        }
      }
      // Kind 0 uses the goal diamond, 1 the area ring, and any other value the object dot.
      foreach (Quests.QuestRunClient.Pin qp in Quests.QuestRunClient.Pins(player))
      {
        if (Utils.DistanceXZ(qp.Pos, me) >= Guide) continue;
        want["quest:" + qp.Key] = new Want(qp.Pos, qp.Kind == 0 ? Goal() : qp.Kind == 1 ? AreaRing() : ObjectDot(), qp.Label);
      }
      // Kill objectives mark the nearest camp for their target, and keying by camp id lets several
      // objectives share one pin.
      foreach (var kv in state.Active)
      {
        Quests.QuestDef q = Quests.QuestManager.Get(kv.Key);
        if (q == null) continue;
        for (int i = 0; i < q.objectives.Count; i++)
        {
          Quests.ObjectiveDef obj = q.objectives[i];
          if (obj.type != "kill") continue;
          if (Quests.QuestManager.Progress(player, q, i) >= obj.count) continue;
          Humans.BanditCamps.Camp camp = Humans.BanditCamps.NearestFor(obj.target, me);
          if (camp == null || Utils.DistanceXZ(camp.Center, me) > Guide) continue;
          want["bandits:" + camp.Id] = new Want(camp.Center, AreaRing(), q.title + ": " + camp.Band.Name);
        }
      }
      // Only objectives still short of their count add targets: kill targets are matched against
      // creatures and collect targets against pickable item prefab names.
      var killWanted = new List<string>();
      var wantedRaw = new HashSet<string>();
      foreach (var kv in state.Active)
      {
        Quests.QuestDef q = Quests.QuestManager.Get(kv.Key);
        if (q == null) continue;
        for (int i = 0; i < q.objectives.Count; i++)
        {
          Quests.ObjectiveDef obj = q.objectives[i];
          if (Quests.QuestManager.Progress(player, q, i) >= obj.count) continue;
          if (obj.type == "kill") killWanted.Add(obj.target);
          else if (obj.type == "collect") wantedRaw.Add(obj.target);
        }
      }
      if (killWanted.Count > 0)
      {
        int shown = 0;
        // Sorting nearest first means the MaxDots cap keeps the 8 closest matching creatures
        // within DotRange.
        foreach (Character c in Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer() && !c.IsDead() && Utils.DistanceXZ(c.transform.position, me) < DotRange).OrderBy(c => Utils.DistanceXZ(c.transform.position, me)))
        {
          string prefab = Utils.GetPrefabName(c.gameObject);
          if (!killWanted.Any(t => Quests.QuestManager.KillMatches(t, prefab, c.m_name))) continue;
          want["mob:" + c.GetInstanceID()] = new Want(c.transform.position, Red(), "");
          if (++shown >= MaxDots) break;
        }
      }
      if (wantedRaw.Count > 0)
      {
        // Unity's null check removes pickables whose objects were destroyed.
        AllPickables.RemoveAll(x => x == null);
        int shown = 0;
        foreach (Pickable p in AllPickables.Where(x => x.m_itemPrefab != null && wantedRaw.Contains(x.m_itemPrefab.name) && !x.GetPicked() && Utils.DistanceXZ(x.transform.position, me) < DotRange).OrderBy(x => Utils.DistanceXZ(x.transform.position, me)))
        {
          want["pick:" + p.GetInstanceID()] = new Want(p.transform.position, Green(), "");
          if (++shown >= MaxDots) break;
        }
      }
      // Keys are copied with ToList because Pins is changed inside the loop.
      foreach (string k in Pins.Keys.Where(k => !want.ContainsKey(k)).ToList())
      {
        Minimap.instance.RemovePin(Pins[k]);
        Pins.Remove(k);
      }
      foreach (KeyValuePair<string, Want> w in want)
      {
        Minimap.PinData pin;
        // A pin whose icon and name both match is only moved. Any change to either replaces it,
        // since only m_pos is updated in place.
        if (Pins.TryGetValue(w.Key, out pin) && pin.m_icon == w.Value.Icon && pin.m_name == w.Value.Name)
        {
          pin.m_pos = w.Value.Pos;
          continue;
        }
        if (pin != null) Minimap.instance.RemovePin(pin);
        pin = Minimap.instance.AddPin(w.Value.Pos, Minimap.PinType.Icon3, w.Value.Name, false, false);
        // The icon is set after AddPin so the pin shows the quest sprite rather than the Icon3
        // default.
        pin.m_icon = w.Value.Icon;
        Pins[w.Key] = pin;
      }
    }

    private static void Clear()
    {
      if (Minimap.instance != null) foreach (var pin in Pins.Values) Minimap.instance.RemovePin(pin);
      Pins.Clear();
    }

    public const float GiverRange = 250f;
    /// <summary>
    /// Together these cache Guide for one frame, so the pet factor is read at most once per frame.
    /// A factor of 1.5 gives 3000.
    /// </summary>
    private static int _guideFrame = -1;
    private static float _guide = GuideRange;
    private static float Guide
    {
      get
      {
        if (_guideFrame != Time.frameCount)
        {
          _guideFrame = Time.frameCount;
          _guide = GuideRange * ValheimMMO.Pets.PetBonus.QuestSightFactor(Player.m_localPlayer);
        }
        return _guide;
      }
    }

    private static readonly Color QuestGold = new Color(1f, 0.82f, 0.25f);
    private static readonly Dictionary<string, Sprite> Colored = new Dictionary<string, Sprite>();
    private static readonly Dictionary<Sprite, Color> ColorOfIcon = new Dictionary<Sprite, Color>();

    /// <summary>
    /// Fills the caller's list with giver, goal and area pins only, matched by texture name. Mob,
    /// pick, edge and object dots stay off the compass. Recoloured givers such as MMO_QuestBangRed
    /// still match through StartsWith.
    /// </summary>
    public static void CompassPins(List<Minimap.PinData> into)
    {
      into.Clear();
      foreach (var pin in Pins.Values)
      {
        string name = pin.m_icon != null && pin.m_icon.texture != null ? pin.m_icon.texture.name : null;
        if (IsGiverIcon(name) || name == "MMO_QuestGoal" || name == "MMO_QuestArea") into.Add(pin);
      }
    }

    public static bool IsGiverIcon(string textureName)
    {
      return textureName != null && (textureName.StartsWith("MMO_QuestBang") || textureName.StartsWith("MMO_QuestAsk"));
    }

    /// <summary>
    /// Only recoloured variants are recorded, so the gold giver icons and all other sprites return
    /// null.
    /// </summary>
    public static Color? ColorOf(Sprite icon)
    {
      Color c;
      return icon != null && ColorOfIcon.TryGetValue(icon, out c) ? (Color?)c : null;
    }

    public static int Shown { get { return Pins.Count; } }
    public static IEnumerable<string> Keys { get { return Pins.Keys; } }

    private static Sprite Bang()
    {
      if (_bang != null) return _bang;
      return _bang = ValheimMMO.Map.MapIcons.Pack("quest_bang", "MMO_QuestBang", () => IconPaint.Paint("MMO_QuestBang", BangLayers(QuestGold)));
    }

    private static IconPaint.Layer[] BangLayers(Color c)
    {
      return new[] {
        new IconPaint.Layer { Shape = IconPaint.RoundRect(50f, 10f, 78f, 80f, 12f), Color = c, Outline = 5f },
        new IconPaint.Layer { Shape = IconPaint.Ellipse(64f, 104f, 15f, 15f), Color = c, Outline = 5f } };
    }

    private static Sprite Ask()
    {
      if (_ask != null) return _ask;
      return _ask = ValheimMMO.Map.MapIcons.Pack("quest_ask", "MMO_QuestAsk", () => IconPaint.Paint("MMO_QuestAsk", AskLayers(QuestGold)));
    }

    private static IconPaint.Layer[] AskLayers(Color c)
    {
      return new[] {
        new IconPaint.Layer { Shape = IconPaint.Union(IconPaint.Above(IconPaint.Band(64f, 40f, 26f, 24f, 16f), 40f),
          p => Mathf.Max(IconPaint.Band(64f, 40f, 26f, 24f, 16f)(p), Mathf.Max(64f - p.x, p.y - 62f))), Color = c, Outline = 5f },
        new IconPaint.Layer { Shape = IconPaint.RoundRect(56f, 56f, 72f, 82f, 5f), Color = c, Outline = 5f },
        new IconPaint.Layer { Shape = IconPaint.Ellipse(64f, 104f, 13f, 13f), Color = c, Outline = 5f } };
    }

    private static Sprite Bang(Quests.QuestManager.Marker m)
    {
      return InColor(Bang(), "MMO_QuestBang", m, BangLayers);
    }

    private static Sprite Ask(Quests.QuestManager.Marker m)
    {
      return InColor(Ask(), "MMO_QuestAsk", m, AskLayers);
    }

    /// <summary>
    /// Yellow returns the gold sprite itself. Red and blue get their own keys, and any other colour
    /// falls to "Grey": a red bang becomes "MMO_QuestBangRed". Cached sprites are reused while they
    /// exist, and the recolour is tried first, with repainting from the layers as the fallback.
    /// </summary>
    private static Sprite InColor(Sprite gold, string name, Quests.QuestManager.Marker m, System.Func<Color, IconPaint.Layer[]> layers)
    {
      Color want = Quests.QuestManager.MarkerColor(m);
      if (want == Quests.QuestManager.MarkerYellow) return gold;
      string key = name + (want == Quests.QuestManager.MarkerRed ? "Red" : want == Quests.QuestManager.MarkerBlue ? "Blue" : "Grey");
      Sprite s;
      if (Colored.TryGetValue(key, out s) && s != null) return s;
      s = Recolor(gold, want, key) ?? IconPaint.Paint(key, layers(want));
      ColorOfIcon[s] = want;
      return Colored[key] = s;
    }

    /// <summary>
    /// Uses the brightest green among mostly opaque pixels (alpha over 200) as full brightness. lum
    /// starts at 1 so the division can never be by zero. Each pixel is then tinted in proportion to
    /// its own green: with lum 209 and green 104, l ≈ 0.498, and a target red of 1 gives byte 126.
    /// Alpha is kept.
    /// </summary>
    private static Sprite Recolor(Sprite gold, Color c, string name)
    {
      Texture2D tex = gold != null ? gold.texture : null;
      // A texture that cannot be read has no pixels to copy, so null sends InColor to repainting.
      if (tex == null || !tex.isReadable) return null;
      Color32[] px = tex.GetPixels32();
      int lum = 1;
      for (int i = 0; i < px.Length; i++) if (px[i].a > 200 && px[i].g > lum) lum = px[i].g;
      for (int i = 0; i < px.Length; i++)
      {
        float l = Mathf.Clamp01(px[i].g / (float)lum);
        px[i] = new Color32((byte)(c.r * 255f * l), (byte)(c.g * 255f * l), (byte)(c.b * 255f * l), px[i].a);
      }
      var tex2 = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 2 };
      tex2.SetPixels32(px);
      // Builds the mipmaps and drops the CPU copy, so the new texture is not readable afterwards.
      tex2.Apply(true, true);
      // Keeps the cached texture from being unloaded as an unused asset.
      tex2.hideFlags = HideFlags.DontUnloadUnusedAsset;
      Sprite s = Sprite.Create(tex2, new Rect(0, 0, tex2.width, tex2.height), new Vector2(0.5f, 0.5f), 100f);
      s.name = name;
      return s;
    }

    /// <summary>
    /// |x−64|+|y−64|−44 is negative inside a diamond with half-diagonal 44, and the 0.7071 factor
    /// scales it to distance from the edge. The white inner diamond uses 18.
    /// </summary>
    private static Sprite Goal()
    {
      return _goal != null ? _goal : _goal = IconPaint.Paint("MMO_QuestGoal", new[] {
        new IconPaint.Layer { Shape = p => (Mathf.Abs(p.x - 64f) + Mathf.Abs(p.y - 64f) - 44f) * 0.7071f, Color = QuestGold, Outline = 6f },
        new IconPaint.Layer { Shape = p => (Mathf.Abs(p.x - 64f) + Mathf.Abs(p.y - 64f) - 18f) * 0.7071f, Color = Color.white, Outline = 0f, Shade = 0f } });
    }

    private static Sprite _bang, _ask, _goal, _red, _green, _area, _edge, _object;

    private static Sprite Red()
    {
      if (_red != null) return _red;
      return _red = IconPaint.Paint("MMO_QuestMob", new[] {
        new IconPaint.Layer { Shape = IconPaint.Ellipse(64f, 64f, 34f, 34f), Color = new Color(0.95f, 0.25f, 0.2f), Outline = 8f } });
    }

    private static Sprite AreaRing()
    {
      if (_area != null) return _area;
      return _area = IconPaint.Paint("MMO_QuestArea", new[] {
        new IconPaint.Layer { Shape = IconPaint.Band(64f, 64f, 40f, 40f, 12f), Color = new Color(1f, 0.82f, 0.25f), Outline = 5f },
        new IconPaint.Layer { Shape = IconPaint.Ellipse(64f, 64f, 10f, 10f), Color = new Color(1f, 0.82f, 0.25f), Outline = 4f } });
    }

    /// <summary>
    /// Small dot with alpha 0.8, no outline or shade, used for the edge points around an area.
    /// </summary>
    private static Sprite Edge()
    {
      if (_edge != null) return _edge;
      return _edge = IconPaint.Paint("MMO_QuestAreaEdge", new[] {
        new IconPaint.Layer { Shape = IconPaint.Ellipse(64f, 64f, 16f, 16f), Color = new Color(1f, 0.82f, 0.25f, 0.8f), Outline = 0f, Shade = 0f } });
    }

    private static Sprite ObjectDot()
    {
      if (_object != null) return _object;
      return _object = IconPaint.Paint("MMO_QuestObject", new[] {
        new IconPaint.Layer { Shape = IconPaint.Ellipse(64f, 64f, 30f, 30f), Color = new Color(1f, 0.82f, 0.25f), Outline = 8f } });
    }

    private static Sprite Green()
    {
      if (_green != null) return _green;
      return _green = IconPaint.Paint("MMO_QuestPick", new[] {
        new IconPaint.Layer { Shape = IconPaint.Ellipse(64f, 64f, 34f, 34f), Color = new Color(0.4f, 0.9f, 0.35f), Outline = 8f } });
    }
    /// <summary>
    /// World-distance limits: DotRange for individual creature, pickable and spot dots, and
    /// GuideRange as the base of Guide before the pet factor.
    /// </summary>
    public const float DotRange = 70f;
    public const float GuideRange = 2000f;

    public const float EdgeRange = 600f;
    /// <summary>
    /// Number of edge dots per area ring, and the cap on creature dots and on pickable dots, each
    /// counted separately.
    /// </summary>
    private const int EdgeDots = 10;
    private const int MaxDots = 8;

    /// <summary>
    /// One wanted pin per key in a tick. Icon and Name decide whether an existing pin can be kept,
    /// and Pos is always copied.
    /// </summary>
    private sealed class Want
    {
      public readonly Vector3 Pos;
      public readonly Sprite Icon;
      public readonly string Name;

      public Want(Vector3 pos, Sprite icon, string name)
      {
        Pos = pos;
        Icon = icon;
        Name = name;
      }
    }
  }
}
