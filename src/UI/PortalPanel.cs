using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Currency;
using ValheimMMO.QuickWins;
using ValheimMMO.Territory;
using ValheimMMO.World;

namespace ValheimMMO.UI;

/// <summary>
/// The portal network: a list of portals you may use, sorted by distance, each a
/// button you press to travel; "show on map" pins them so you click one instead. Settings for a
/// portal you built sit behind "Manage" (read from that portal's ZDO for display, default
/// Private).
/// </summary>
[HarmonyPatch]
public static class PortalPanel
{
  private const float Width = 680f;
  private const float Height = 620f;
  private const float RowH = 56f;
  private static readonly string[] VisibilityHelp =
  {
    "Only you.", "Everyone on the realm can travel here.",
    "You and the players in your party.", "You and your guild."
  };

  private static UiWindow? _win;
  private static int _built = -1;

  // Settings mode
  private static ZDO? _settingsFor;
  private static InputField? _nameInput;
  private static PortalVisibility _vis;

  // Map-pick state
  private static readonly List<Minimap.PinData> Pins = new();
  /// <summary>
  /// Keyed by the pin instances this panel added, so other map pins never map to a travel target.
  /// </summary>
  private static readonly Dictionary<Minimap.PinData, ZDOID> PinTargets = new();
  private static readonly MethodInfo ClosestPin = AccessTools.Method(typeof(Minimap), "GetClosestPinToCursor")!;

  // Re-render while the camp cooldown ticks down.
  private static float _nextTick;

  public static bool IsOpen => _win is { IsOpen: true };
  public static bool MapOpen => Pins.Count > 0;

  /// <summary>Open the travel list (the portal itself, or the hearthstone's item — anywhere).</summary>
  public static void Open()
  {
    _settingsFor = null;
    Show();
  }

  /// <summary>Open the settings for one of my portals.</summary>
  public static void OpenSettings(ZDO portal)
  {
    _settingsFor = portal;
    // A portal with no stored setting counts as Private.
    _vis = (PortalVisibility)portal.GetInt("mmo_vis", (int)PortalVisibility.Private);
    Show();
  }

  private static void Show()
  {
    // The window is created again if the one held here was destroyed.
    if (_win == null || !_win.Alive)
      _win = UiWindow.Create("PortalPanel", Width, Height, Close);
    _win.Open();
    _built = -1;
    Rebuild();
  }

  public static void Close()
  {
    ClearPins();
    // Close may run when the window is already shut (from Tick or Save), so pins are cleared
    // before the open check.
    if (IsOpen) _win!.Close();
  }

  /// <summary>Per-frame: drop the map pins once the large map is gone; Esc closes the window.</summary>
  public static void Tick()
  {
    // Pins outlive the window, so they are removed here whenever the large map closes by any
    // route, not just through our click.
    if (MapOpen && (Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large))
      ClearPins();
    if (!IsOpen) return;
    if (UiKit.EscPressed() || Player.m_localPlayer == null)
    {
      Close();
      return;
    }

    // Rebuilds when territory data changes, or when the camp cooldown refresh falls due; the timed
    // refresh only applies to the list view.
    if (TerritoryClient.Version != _built || (_settingsFor == null && _nextTick > 0 && Time.time >= _nextTick))
      Rebuild();
  }

  // ---- Panel -------------------------------------------------------------

  private static void Rebuild()
  {
    _built = TerritoryClient.Version;
    if (_settingsFor != null)
    {
      BuildSettings();
      return;
    }

    BuildList();
  }

  private static void BuildList()
  {
    Vector3 here = Player.m_localPlayer.transform.position;
    // Distances are taken from where the player stood at build time and are not refreshed as they
    // move.
    List<TerritoryClient.Destination> dests = TerritoryClient.Destinations.OrderBy(d => Vector3.Distance(d.Position, here)).ToList();

    _win!.SetTitle("Portal network", "Choose where to go");
    RectTransform content = _win.NewContent();
    UiKit.SectionHeader(content, 0, "Destinations", dests.Count == 1 ? "1 portal" : $"{dests.Count} portals");
    RectTransform rows = UiKit.ScrollView(UiKit.Stretch("List", content, 0, 40, 0, 36), out ScrollRect scroll);
    Flow flow = new(rows);
    if (dests.Count == 0)
      flow.Text("No portals you may use yet. Their builders choose who may travel to them: public, party or guild.",
        TextStyle.Body, Theme.TextDim, TextAnchor.UpperCenter, 60f);

    foreach (TerritoryClient.Destination d in dests)
    {
      RectTransform row = flow.Row(RowH, false, null, 6f, d.Visibility == PortalVisibility.Public ? Theme.Gold : Theme.Info);
      // PlayerNames can include player-chosen names — keep them out of TMP's tag parser.
      UiKit.RowText(row, d.Name.Length > 0 ? d.Name : "Unnamed portal", TextStyle.BodyBold, 18, 360, Theme.Text, false, 24, 9).supportRichText = false;
      UiKit.RowText(row,
        $"{d.Visibility} portal {(d.Mine ? (string.IsNullOrEmpty(d.Owner) ? "of yours" : $"of yours ({d.Owner})") : $"of {d.Owner}")}  ·  {Vector3.Distance(d.Position, here):0} m",
        TextStyle.Caption, 18, 360, Theme.TextDim, false, 20, -11).supportRichText = false;
      ZDOID target = d.Zdo;
      UiKit.RowButton(row, "Travel", 12, 120, () => TerritoryClient.Travel(TerritoryClient.ListFrom, target), true);
    }

    BuildCamps(flow, here);
    UiKit.SetScrollHeight(rows, flow.Y);

    RectTransform note = UiKit.Rect("Note", content, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(0f, 28f), new Vector2(0.5f, 0f));
    note.anchorMin = new Vector2(0f, 0f);
    note.anchorMax = new Vector2(1f, 0f);
    UiKit.Fill(note, "Ores and other metals can't go through portals.", TextStyle.Caption, Theme.TextMuted);

    _win.NewFooter();
    _win.FooterButton("Show on map", ButtonKind.Primary, ShowOnMap, dests.Count > 0);
  }

  /// <summary>
  /// The world's camps — instant transport for a price. Shown only for camps the player
  /// has discovered, with a personal cooldown between trips.
  /// </summary>
  private static void BuildCamps(Flow flow, Vector3 here)
  {
    Player me = Player.m_localPlayer!;
    HashSet<string> known = Camps.Discovered(me);
    List<TerritoryClient.CampDestination> shown = TerritoryClient.Camps
      .Where(c => known.Contains(c.Id)).OrderBy(c => Vector3.Distance(c.Position, here)).ToList();
    long left = TerritoryClient.CampCooldownLeft;
    // The list refreshes every 20 s while the cooldown runs, e.g. 90 s left means the label
    // updates at about 70, 50, 30 and 10 s. Setting 0 stops the timed refresh once camps are
    // ready.
    _nextTick = left > 0 ? Time.time + 20f : 0;

    flow.Space(16f);
    flow.Header("Camps", left > 0 ? "Ready in " + Hearthstone.Left(left) : "Ready");
    if (shown.Count == 0)
      flow.Text("No camps discovered yet.", TextStyle.Body, Theme.TextDim, TextAnchor.UpperCenter, 40f);

    long gold = Gold.Get(me);
    foreach (TerritoryClient.CampDestination c in shown)
    {
      bool ready = left <= 0;
      RectTransform row = flow.Row(RowH, false, null, 6f, ready ? Theme.Gold : null);
      UiKit.RowText(row, c.Name, TextStyle.BodyBold, 18, 330, ready ? Theme.Text : Theme.TextMuted, false, 24, 9).supportRichText = false;
      UiKit.RowText(row, $"{Vector3.Distance(c.Position, here):0} m  ·  {Economy.Format(c.Price)}",
        TextStyle.Caption, 18, 330, ready ? Theme.TextDim : Theme.TextMuted, false, 20, -11).supportRichText = false;
      string id = c.Id;
      UiKit.RowButton(row, ready ? "Travel" : Hearthstone.Left(left), 12, 120,
        () => TerritoryClient.TravelToCamp(TerritoryClient.ListFrom, id), ready && gold >= c.Price);
    }
  }

  private static void BuildSettings()
  {
    ZDO portal = _settingsFor!;
    _win!.SetTitle("Portal", "Name and who may use it");
    Flow flow = new(_win.NewContent());
    flow.Header("Name");
    _nameInput = UiKit.Input(flow.Strip(36f), "Name shown to travellers and on the map",
      portal.GetString(ZDOVars.s_tag, ""), new Vector2(0.5f, 0.5f), Vector2.zero, Width - 80f);

    flow.Space(16f);
    flow.Header("Who may use it");
    foreach (PortalVisibility v in new[] { PortalVisibility.Public, PortalVisibility.Party, PortalVisibility.Guild, PortalVisibility.Private })
    {
      PortalVisibility pick = v;
      RectTransform row = flow.Row(RowH, _vis == v, () => { _vis = pick; BuildSettings(); }, 6f, _vis == v ? Theme.Gold : null);
      UiKit.RowText(row, v.ToString(), TextStyle.BodyBold, 18, 160, _vis == v ? Theme.GoldBright : Theme.Text, false, 0, 0);
      // The help text is indexed by the enum's numeric value, so this array must stay in
      // PortalVisibility's value order, not display order.
      UiKit.RowText(row, VisibilityHelp[(int)v], TextStyle.Small, 180, 380, Theme.TextDim, false, 0, 0);
    }

    _win.NewFooter();
    _win.FooterButton("Save", ButtonKind.Primary, () =>
    {
      TerritoryClient.SavePortal(portal.m_uid, _nameInput!.text, _vis);
      Close();
    });
    _win.FooterButton("Cancel", ButtonKind.Secondary, Close, true);
  }

  /// <summary>Close the panel and star every destination on the world map — click one to travel.</summary>
  public static void ShowOnMap()
  {
    if (Minimap.instance == null) return;
    // Clearing first means pressing "Show on map" again never stacks duplicate pins.
    ClearPins();
    foreach (TerritoryClient.Destination d in TerritoryClient.Destinations)
    {
      Minimap.PinData pin = Minimap.instance.AddPin(d.Position, Minimap.PinType.Icon4, d.Name.Length > 0 ? d.Name : "Portal", false, false);
      Pins.Add(pin);
      PinTargets[pin] = d.Zdo;
    }

    // This closes the window directly rather than through Close(), which would clear the pins just
    // added.
    if (IsOpen) _win!.Close(false);
    Minimap.instance.SetMapMode(Minimap.MapMode.Large);
    Toast.Show("Click a portal on the map to travel", Theme.GoldBright, 3f);
  }

  private static void ClearPins()
  {
    if (Minimap.instance != null)
      foreach (Minimap.PinData pin in Pins)
        Minimap.instance.RemovePin(pin);
    Pins.Clear();
    PinTargets.Clear();
  }

  /// <summary>In map-pick mode a click on one of our pins is a travel request, not a pin placement.</summary>
  [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
  [HarmonyPrefix]
  private static bool Minimap_OnMapLeftClick(Minimap __instance)
  {
    if (!MapOpen) return true;
    // Vanilla handling runs unless the pin nearest the cursor is one of ours, so clicks elsewhere
    // still place pins as usual.
    if (ClosestPin.Invoke(__instance, null) is not Minimap.PinData pin || !PinTargets.TryGetValue(pin, out ZDOID target))
      return true;
    TerritoryClient.Travel(TerritoryClient.ListFrom, target);
    // Leaving Large mode would also make Tick clear the pins; clearing here as well leaves nothing
    // for a later click to hit.
    __instance.SetMapMode(Minimap.MapMode.Small); // close the map and our pins with it
    ClearPins();
    // Returning false skips the game's own left-click handler, so the travel click never also
    // drops a pin.
    return false;
  }
}
