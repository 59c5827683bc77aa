using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.UI;
using ValheimMMO.WowHud;

namespace ValheimMMO.World {
  // Presentation only.
  // A soul must not stumble over its own death, so instead of the red
  // flash and the low-health heartbeat it gets a slow pale tint, and a
  // banner that says plainly that this is a death.
  public static class SpiritHud {
    private static GameObject _tint;
    private static GameObject _banner;
    private static Text _text;

    /// <summary>
    /// This checks the hierarchy, so a hidden parent also counts as not shown.
    /// </summary>
    public static bool BannerShown =>
      _banner != null && _banner.activeInHierarchy;

    /// <summary>
    /// Runs every frame. The HUD is built only when first needed, once there is a spirit and the
    /// front canvas exists. Until then nothing is shown or hidden.
    /// </summary>
    public static void Tick(Player p) {
      bool spirit = p != null && DeathSystem.IsSpirit(p) &&
                    Jotunn.Managers.GUIManager.CustomGUIFront != null;
      if (spirit && _tint == null)
        Build();
      if (_tint == null)
        return;

      if (_tint.activeSelf != spirit)
        _tint.SetActive(spirit);
      // Leaving the spirit state takes the door marker off the map.
      if (!spirit)
        UpdatePin(null);

      // The banner steps aside while the inventory is open.
      bool show = spirit && !InventoryGui.IsVisible();
      if (_banner.activeSelf != show)
        _banner.SetActive(show);
      if (!spirit)
        return;

      // Less tint over a dungeon or cave.
      bool inside = p.InInterior() || p.transform.position.y > 1000f;
      // Interiors sit above 1000 m height, so either test counts as inside. The tint then drops
      // from 0.08 to 0.04 alpha.
      _img.color = new Color(TintColor.r, TintColor.g, TintColor.b,
        inside ? InteriorAlpha : TintColor.a);

      Vector3? body = DeathSystem.Corpse(p);
      // When the body lies inside, the way there is its entrance.
      Vector3? door =
        DeathSystem.BodyInside(p) ? DeathSystem.Entrance(p) : (Vector3?)null;
      // Distance to the door is horizontal only, and distance to the body is full 3D. With neither
      // known it reads 0 m.
      float d = door.HasValue ? Utils.DistanceXZ(p.transform.position,
        door.Value)
        : body.HasValue
          ? Vector3.Distance(p.transform.position, body.Value) : 0f;
      // The mending key is yours to move, so the prompt must name it
      // rather than read a fixed F.
      string key = ActionBar.KeyLabel(DeathSystem.ReviveKey);
      // The first matching case wins: arriving, at the body, body unreachable, at the shrine, body
      // inside, then walk back.
      string reviveHere = DeathSystem.Arriving(p)
        ? "<color=#9d9d9d>A Valkyrie carries your spirit...</color>"
        : DeathSystem.NearBody(p)
          ? "<color=#5fd35f>Press [" + key +
            "] to return to your body</color>"
        : DeathSystem.BodyUnreachable(p)
          ? "<color=#ffd75e>Your body lies in a zone that isn't open yet. " +
            "Press [" + key + "] for Valkyrie's mercy</color> " +
            "<color=#9d9d9d>(revive here: Hel's Chill, more gear wear)" +
            "</color>"
        : DeathSystem.NearShrine(p)
          ? "<color=#ffd75e>Press [" + key + "] for Valkyrie's mercy</color> " +
            "<color=#9d9d9d>(revive here: Hel's Chill, more gear wear)" +
            "</color>"
        : door.HasValue
          ? "<color=#9d9d9d>Go in by the door marked on your map to reach " +
            "your body, or return to where you rose for Valkyrie's mercy</color>"
        : "<color=#9d9d9d>Walk back to your body, or return to where you " +
          "rose for Valkyrie's mercy</color>";
      // Within 8 m of the door the number gives way to "enter here".
      string bodyLine = !door.HasValue
        ? string.Format("<color=#c8d8ff>Your body: {0:0} m</color>", d)
      : d < 8f
        ? "<color=#c8d8ff>Your body lies inside: enter here</color>"
        : string.Format("<color=#c8d8ff>Your body lies inside. Its entrance: " +
                        "{0:0} m {1}</color>", d,
                        Direction(p.transform.position, door.Value));
      _text.text = "<b>You are a spirit</b>   " + bodyLine + "\n" + reviveHere;

      // A marker on the map at the door.
      UpdatePin(door);
    }

    public static string BannerText =>
      _text != null ? _text.text : null;

    /// <summary>
    /// This is zero when the tint is hidden or was never built.
    /// </summary>
    public static float TintAlpha =>
      _img != null && _tint != null && _tint.activeSelf
        ? _img.color.a : 0f;

    public static bool PinShown => _pin != null;

    // The door's marker on the map, replaced when the door changes.
    private static Minimap.PinData _pin;
    private static Vector3 _pinAt;

    /// <summary>
    /// Without a minimap the old pin cannot be removed, so only the reference is dropped.
    /// </summary>
    private static void UpdatePin(Vector3? door) {
      if (Minimap.instance == null) {
        _pin = null;
        return;
      }
      // Unity's vector comparison allows tiny float drift, so a door that hasn't moved keeps its
      // pin instead of being recreated each frame.
      if (_pin != null && (!door.HasValue || door.Value != _pinAt)) {
        Minimap.instance.RemovePin(_pin);
        _pin = null;
      }
      if (door.HasValue && _pin == null) {
        _pin = Minimap.instance.AddPin(door.Value, Minimap.PinType.Death,
          "Your body: enter here", false, false, 0L,
          default(Splatform.PlatformUserID));
        _pinAt = door.Value;
      }
    }

    // Which way a spot lies, in words rather than degrees: you have just
    // woken up with nothing to steer by, and a compass reading means
    // nothing until it means "to the south-east".
    public static string Direction(Vector3 from, Vector3 to) {
      Vector3 v = to - from;
      // Atan2(x, z) puts 0° on +Z (north) and 90° on +X (east). A step of (1, 0, -1) gives 135°,
      // sector 3, "south-east".
      float angle = Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
      string[] names = { "north", "north-east", "east", "south-east",
                         "south", "south-west", "west", "north-west" };
      // Angles run from -180 to 180, so the index can be negative: -90° gives -2, and the wrap
      // below turns it into 6, "west".
      int i = Mathf.RoundToInt(angle / 45f) % 8;
      return "to the " + names[(i + 8) % 8];
    }

    private static readonly Color TintColor =
      new Color(0.45f, 0.6f, 0.95f, 0.08f);

    // How much of the tint stays over a dungeon or cave.
    public const float InteriorAlpha = 0.04f;

    // The banner hangs from the top edge of the screen.
    public const float BannerTop = 120f;
    public const float BannerHeight = 84f;

    private static Image _img;

    private static void Build() {
      Transform root = UiKit.Canvas;

      var tint = UiKit.Stretch("ValheimMMO_SpiritTint", root, 0f);
      _img = UiKit.Img(tint, null, TintColor, false);
      // The tint must let clicks through to everything behind it.
      _img.raycastTarget = false;
      // As the first sibling it draws beneath every other element on the canvas, so it never
      // covers the HUD.
      tint.SetAsFirstSibling();
      _tint = tint.gameObject;

      // Painted, not flat, like the rest of the HUD.
      RectTransform banner = UiKit.Rect("ValheimMMO_SpiritBanner", root,
        new Vector2(0.5f, 1f), new Vector2(0f, -BannerTop),
        new Vector2(720f, BannerHeight), new Vector2(0.5f, 1f));
      UiKit.Plate(banner, 0.94f, true);
      _banner = banner.gameObject;
      // The banner is information, not a target: a click or a highlight
      // falling on it must not stop the action bar beneath from lighting
      // up.
      foreach (Graphic g in _banner.GetComponentsInChildren<Graphic>())
        g.raycastTarget = false;
      _text = UiKit.Fill(banner, "", TextStyle.Body, Theme.Text,
        TextAnchor.MiddleCenter, 20f, 6f, 20f, 6f);
      // A long revive prompt breaks onto a second line instead of running past the 720 px banner.
      _text.horizontalOverflow = HorizontalWrapMode.Wrap;
      _text.raycastTarget = false;
    }
  }
}
