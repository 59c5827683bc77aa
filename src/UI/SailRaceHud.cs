/*
 * Draws a sailing-race banner near the top of the HUD from the SailRaceClient race view. Tick runs
 * each frame and hides the banner when there is no race, no player, no canvas or Hud, or the user
 * has hidden the HUD. It builds the widgets once on first show and turns the arrow every frame,
 * but refills the text at most every 0.1 s. Fill writes four strings into the shared Lines list,
 * and Tick copies them by index into the title, big, line1 and line2 labels, so Fill must add
 * exactly four on every path.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Currency;
using ValheimMMO.Sailing;
using Object = UnityEngine.Object;

namespace ValheimMMO.UI;

/// <summary>
/// The top banner for the sailing race: countdown, buoy, clock and the arrow towards the mark the player
/// must reach next. A few labels rather than a panel, so it reads like the rest of the HUD and gets out of the way.
/// </summary>
public static class SailRaceHud
{
    /// <summary>
    /// Banner size in canvas units; the 360-wide line labels fit inside the 380 width.
    /// </summary>
    const float Width = 380f;
    const float Height = 124f;

    /// <summary>
    /// Null until Build runs on the first visible Tick; every widget field below is set there too.
    /// </summary>
    static RectTransform _root;
    static RectTransform _arrow;
    static Text _title, _big, _line1, _line2;
    /// <summary>
    /// Time.time at which the text may next be redrawn.
    /// </summary>
    static float _next;
    /// <summary>The banner lines as they were drawn last.</summary>
    public static readonly List<string> Lines = new();
    /// <summary>The course the banner shows; null while it is hidden.</summary>
    public static string Shown;

    /// <summary>Called every frame on the local player. Builds on first use, hides when there is no race.</summary>
    public static void Tick(Player me)
    {
        var race = SailRaceClient.Race;
        bool show = race != null && me != null && UiKit.Canvas != null && Hud.instance != null && !Hud.IsUserHidden();
        if (!show)
        {
            Shown = null;
            if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
            return;
        }
        if (_root == null) Build();
        if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
        // Called before the throttle check so the chevron follows camera turns every frame, while
        // the text changes only ten times a second.
        Arrow(me, race);
        if (Time.time < _next) return;             // a banner does not need to be redrawn every frame
        _next = Time.time + 0.1f;
        // Set only on a redraw, so it can lag the banner's appearance by up to 0.1 s.
        Shown = race.CourseName;
        Fill(me, race);
        Set(_title, Lines[0]);
        Set(_big, Lines[1]);
        Set(_line1, Lines[2]);
        Set(_line2, Lines[3]);
    }

    static void Set(Text t, string s) { if (t.text != s) t.text = s; }

    /// <summary>Writes the four banner lines for this race and the player taking part.</summary>
    public static void Fill(Player me, SailRaceClient.RaceView race)
    {
        Lines.Clear();
        var mine = SailRaceClient.MeIn(race);
        Vector3 at = ShipOrPlayer(me);
        // Points[0] is the start and buoys are 1..last; five points give last 4, shown as "Buoy n
        // / 4".
        int last = race.Points.Count - 1;
        // Shown as time left in state 1, as a whole-second countdown in state 2 and as the race
        // clock after that.
        float sec = race.Now;

        string title = Theme.Tint(race.CourseName, Theme.HexGold) +
                       (race.Stake > 0 ? "   pot " + Economy.Format(race.Pot, false) : "");
        string big, line1, line2;
        switch (race.State)
        {
            case 0:
                big = "Waiting for the call";
                line1 = race.Racers.Count + " racer" + (race.Racers.Count == 1 ? "" : "s") + ", identical boats";
                line2 = SailRaceClient.IsOpener ? "Call the racers at the harbour master: you all go to the start"
                                                : race.Opener + " calls the racers";
                break;
            case 1:
                big = SailingClient.Helm(me) != null ? "At your helm. Wait for the others" : "Take the helm of your boat";
                line1 = Mathf.RoundToInt(Utils.DistanceXZ(at, race.Points[0])) + " m to go, " +
                        race.Racers.Count(r => r.Status == 1) + " / " + race.Racers.Count + " ready";
                line2 = Clock(sec) + " left";
                break;
            case 2:
                // CeilToInt turns 2.3 s into "3", and any value at or below zero shows "Go!".
                big = Mathf.CeilToInt(sec) <= 0 ? "Go!" : Mathf.CeilToInt(sec).ToString();
                line1 = "Hold the line";
                line2 = race.Message;
                break;
            default:
            {
                // With no entry for this player, the first buoy is assumed.
                int next = mine != null ? mine.Next : 1;
                bool iAmDone = mine != null && (mine.Status == 3 || mine.Status == 4);
                big = mine != null && mine.Status == 3 ? "Finished " + SailRaceClient.Clock(mine.Ms)
                    : mine != null && mine.Status == 4 ? Theme.Tint("Out: " + mine.Out, Theme.HexBad)
                    : Clock(sec);
                line1 = iAmDone ? "Waiting for the others"
                    : "Buoy " + Mathf.Min(next, last) + " / " + last + ", " +
                      Mathf.RoundToInt(Utils.DistanceXZ(at, race.Points[Mathf.Clamp(next, 1, last)])) + " m";
                // Place is one plus the other racers Ahead of this one; with no entry for the
                // player the count is zero, so it reads position 1.
                int place = 1 + race.Racers.Count(r => mine != null && r != mine && Ahead(r, mine));
                line2 = "Position " + place + " / " + race.Racers.Count
                        + (mine != null && mine.Penalty > 0
                            ? "   " + Theme.Tint($"+{mine.Penalty:0} s", Theme.HexWarn) : "");
                break;
            }
        }
        Lines.Add(title); Lines.Add(big); Lines.Add(line1); Lines.Add(line2);
    }

    /// <summary>
    /// Status 4 ranks below everyone, status 3 above those still sailing and among themselves by
    /// lower Ms, and the rest by higher Next; equal Next is not ahead, so tied racers share a
    /// place.
    /// </summary>
    static bool Ahead(SailRaceClient.RacerView r, SailRaceClient.RacerView me)
    {
        if (r.Status == 4) return false;
        if (me.Status == 4) return true;
        if (r.Status == 3 && me.Status == 3) return r.Ms < me.Ms;
        if (r.Status == 3) return true;
        if (me.Status == 3) return false;
        return r.Next > me.Next;
    }

    static string Clock(float seconds)
    {
        // Negative time clamps to zero; 83.46 s gives 83460 ms, shown as "1:23.4" with tenths
        // truncated.
        int ms = Mathf.RoundToInt(Mathf.Max(0, seconds) * 1000f);
        return $"{ms / 60000}:{ms / 1000 % 60:00}.{ms % 1000 / 100}";
    }

    static Vector3 ShipOrPlayer(Player me)
    {
        // While steering, distances and the arrow are measured from the boat rather than the
        // player.
        var ship = SailingClient.Helm(me);
        return ship != null ? ship.transform.position : me.transform.position;
    }

    /// <summary>A chevron that points towards the next mark, turned by the camera's heading.</summary>
    static void Arrow(Player me, SailRaceClient.RaceView race)
    {
        var cam = Utils.GetMainCamera();
        if (cam == null || _arrow == null) return;
        var mine = SailRaceClient.MeIn(race);
        int last = race.Points.Count - 1;
        bool done = mine != null && (mine.Status == 3 || mine.Status == 4);
        // Hidden in state 0 and once this player has status 3 or 4.
        _arrow.gameObject.SetActive(!done && race.State > 0);
        bool racing = race.State >= 3;
        // Before state 3 the arrow aims at the start, Points[0]; during the race at the player's
        // next buoy.
        Vector3 aim = (racing && mine != null ? race.Points[Mathf.Clamp(mine.Next, 1, last)] : race.Points[0]) - ShipOrPlayer(me);
        aim.y = 0;
        Vector3 fwd = cam.transform.forward;
        fwd.y = 0;
        // Skipped when on the mark or when the camera looks almost straight down, since a
        // near-zero vector gives no heading.
        if (aim.sqrMagnitude < 0.01f || fwd.sqrMagnitude < 0.0001f) return;
        float ang = Vector3.SignedAngle(fwd, aim, Vector3.up);
        // A mark 30° right of the view gives ang 30, and the negated z angle turns the chevron 30°
        // further clockwise on screen.
        _arrow.localRotation = Quaternion.Euler(0f, 0f, -90f - ang);
    }

    static void Build()
    {
        // Anchored and pivoted at the top centre, 96 units below the top edge, so the banner hangs
        // downward.
        _root = UiKit.Rect("ValheimMMO_SailRaceHud", UiKit.Canvas,
            anchor: new Vector2(0.5f, 1f), pos: new Vector2(0f, -96f),
            size: new Vector2(Width, Height), pivot: new Vector2(0.5f, 1f));
        UiKit.Img(UiKit.Stretch("Backdrop", _root, -6), KitSprites.Shadow, new Color(0, 0, 0, 0.40f), true);
        _root.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;   // never eats a click on the world

        _title = UiKit.Label(_root, "", TextStyle.Small, Theme.Text, TextAnchor.MiddleCenter,
            new Vector2(0.5f, 1f), new Vector2(0f, -16f), new Vector2(280, 22));
        _big = UiKit.Label(_root, "", TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleCenter,
            new Vector2(0.5f, 1f), new Vector2(0f, -48f), new Vector2(280, 36));
        _line1 = UiKit.Label(_root, "", TextStyle.Hud, Theme.Text, TextAnchor.MiddleCenter,
            new Vector2(0.5f, 1f), new Vector2(0f, -80f), new Vector2(360, 22));
        _line2 = UiKit.Label(_root, "", TextStyle.Hud, Theme.TextDim, TextAnchor.MiddleCenter,
            new Vector2(0.5f, 1f), new Vector2(0f, -102f), new Vector2(360, 22));
        // Needed so the colour tags from Theme.Tint in the lines render as colour.
        foreach (var t in new[] { _title, _big, _line1, _line2 }) t.supportRichText = true;

        _arrow = UiKit.Rect("Arrow", _root, anchor: new Vector2(1f, 1f), pos: new Vector2(-42f, -44f),
            size: new Vector2(44, 44), pivot: new Vector2(0.5f, 0.5f));
        UiKit.Img(_arrow, KitSprites.Chevron, Theme.GoldBright, false);
        // Starts hidden; Tick activates it right after Build returns.
        _root.gameObject.SetActive(false);
    }
}
