/*
 * Runs the big map's pin editor: a dialog, a right-click menu and a list panel, each built on
 * first use and kept in static fields. OpenNew and OpenEdit load a working copy of a pin into
 * _pos, _kind, _color, _compass and _editing. Save writes that copy back through MapPins.Create or
 * MapPins.Edit. The menu remembers one pin in _menuPin and dispatches through MenuPick, and
 * PlaceList positions the list inside the map's free space. Tick must run every frame to handle
 * Escape, Enter and outside clicks, and to refresh the list at most twice a second. _closedFrame
 * feeds Captures so a closing key is not seen by the map.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.UI;

namespace ValheimMMO.Map
{
    /// <summary>
    /// The big map's pin editor.
    ///
    /// A dialog creates and edits pins, a right-click menu acts on a single pin, and the list beside
    /// the map is the no-hunting way to find, check or delete pins.
    /// </summary>
    public static class MapPinUi
    {
        /// <summary>Size of the pin dialog, in map units.</summary>
        public const float DialogW = 360f, DialogH = 394f, MenuW = 236f, RowH = 46f, RowGap = 4f;

        // ---- pin dialog ------------------------------------------------------------------------

        static RectTransform _dlg;
        static Text _dlgTitle, _dlgDist, _typeLine;
        static InputField _name, _note;
        /// <summary>
        /// KindSel and KindIcon are indexed like PinKinds.All; ColorRing is indexed by colour
        /// number, and RefreshDialog skips slots that BuildDialog never filled.
        /// </summary>
        static readonly Image[] KindSel = new Image[10];
        static readonly Image[] KindIcon = new Image[10];
        static readonly Image[] ColorRing = new Image[10];
        /// <summary>
        /// The colour the kind icons were last drawn in; -1 forces RefreshDialog to redraw them.
        /// </summary>
        static int _iconsColor = -1;
        /// <summary>
        /// Starting at -10 keeps Captures false on the first frames, because frameCount minus -10
        /// is well above 1.
        /// </summary>
        static int _closedFrame = -10;   // the dialog and menu release Escape themselves on this frame
        static MapUi.Tick _compassTick;
        static Button _deleteBtn;
        /// <summary>
        /// Together with the four fields below, this is the dialog's working copy; nothing reaches
        /// the pin until Save runs.
        /// </summary>
        static Vector3 _pos;
        /// <summary>
        /// Null while a new pin is being made, so Save creates a pin instead of editing one.
        /// </summary>
        static Minimap.PinData _editing;
        static PinKind _kind;
        static int _color;
        static bool _compass;

        // ---- right-click menu ------------------------------------------------------------------

        static RectTransform _menu;
        static Text _menuTitle, _menuCompass;
        /// <summary>
        /// CloseMenu clears this, so MenuPick copies it before closing.
        /// </summary>
        static Minimap.PinData _menuPin;

        // ---- pin list --------------------------------------------------------------------------

        static RectTransform _list, _content;
        static ScrollRect _scroll;
        static InputField _search;
        static Text _listCount, _empty;
        static readonly Image[] StripIcon = new Image[10];
        /// <summary>
        /// A pool of list rows that only grows; rows past the current match count are hidden rather
        /// than destroyed.
        /// </summary>
        static readonly List<RowView> Rows = new List<RowView>();
        /// <summary>
        /// A reused buffer that Matching fills on each list refresh.
        /// </summary>
        static readonly List<Minimap.PinData> Found = new List<Minimap.PinData>();
        static readonly ByDistance Sorter = new ByDistance();
        /// <summary>
        /// The match count last rendered; -1 forces the count text and scroll height to be
        /// rewritten.
        /// </summary>
        static int _listShown = -1;
        /// <summary>
        /// The colour the strip icons were last drawn in, or -1 after a rebuild.
        /// </summary>
        static int _stripColor = -1;
        /// <summary>
        /// The unscaled time of the next list refresh; setting it to 0 makes the next Tick refresh
        /// at once.
        /// </summary>
        static float _nextList;
        /// <summary>
        /// Written by Matching just before sorting, because ByDistance reads it.
        /// </summary>
        static Vector3 _from;   // player position, for "how far away"

        /// <summary>
        /// Null or empty names give "". Other names are passed through Localization when it exists,
        /// so names stored as localisation tokens read as text.
        /// </summary>
        static string Shown(string name)
        {
            return string.IsNullOrEmpty(name) ? "" : (Localization.instance != null ? Localization.instance.Localize(name) : name);
        }

        // ---- public state ----------------------------------------------------------------------

        public static bool DialogOpen { get { return _dlg != null && _dlg.gameObject.activeSelf; } }
        public static bool MenuOpen { get { return _menu != null && _menu.gameObject.activeSelf; } }
        /// <summary>
        /// This is the saved preference only; PlaceList can still keep the panel hidden when there
        /// is no free space or the layout is off.
        /// </summary>
        public static bool ListOpen { get { return MapPrefs.PinList != null && MapPrefs.PinList.Value; } }

        /// <summary>The dialog, menu, list or the pin-name box has the keyboard.</summary>
        public static bool Captures
        {
            get
            {
                // Stays true on the frame a window closed and on the next one. For example, a
                // close on frame 100 captures keys on frames 100 and 101 but not 102, so the
                // Escape that closed the window is not handled again by the map.
                // ConfirmDialog.EscFrame gets the same one-frame grace.
                return DialogOpen || MenuOpen || ConfirmDialog.IsOpen || Time.frameCount - _closedFrame <= 1
                    || ConfirmDialog.EscFrame >= Time.frameCount - 1
                    || (_search != null && _search.isFocused);
            }
        }

        /// <summary>Is the pointer over any pin UI? The big map then leaves its clicks and scrolls alone.</summary>
        static bool OverRt(RectTransform rt, Vector3 p)
        {
            // A missing or inactive window never counts as under the pointer.
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;
            // Tests the pointer against the window's screen rectangle, edges included.
            UiFit.Box b = UiFit.ScreenBox(rt, null);
            return p.x >= b.X0 && p.x <= b.X1 && p.y >= b.Y0 && p.y <= b.Y1;
        }

        public static bool IsOurs(Transform t)
        {
            // Matches only the three root transforms, not their children.
            return t != null && (t == _dlg || t == _menu || t == _list);
        }

        public static bool Over(Vector3 p)
        {
            return OverRt(_dlg, p) || OverRt(_menu, p) || OverRt(_list, p);
        }

        public static void CloseAll()
        {
            CloseDialog();
            CloseMenu();
            // The list's visibility preference is left as it is, so PlaceList can show the list
            // again on a later layout.
            if (_list != null && _list.gameObject.activeSelf) _list.gameObject.SetActive(false);
        }

        /// <summary>Where a window may sit: the free space beside the map, or the map itself when there is none.</summary>
        static UiFit.Box Area(float w, float h)
        {
            UiFit.Box free = MapBig.Layout.Free;
            // The free space is used only when the layout is on and the whole window fits inside
            // it.
            if (MapPrefs.LayoutOn && !free.Empty && free.X1 - free.X0 >= w && free.Y1 - free.Y0 >= h) return free;
            UiFit.Box m = MapBig.MapBox(Minimap.instance);
            if (!m.Empty) return m;
            // Last resort when the map box is empty: the whole screen.
            return new UiFit.Box { X0 = 0f, Y0 = 0f, X1 = Screen.width, Y1 = Screen.height };
        }

        /// <summary>Open a window beside a point: to its right, else to its left, else overlapping the side.
        /// A window too big for the free space is shrunk, down to 70%, and then pulled inside whatever
        /// space the map actually left free on screen.</summary>
        static void Beside(RectTransform rt, Vector2 at, float wUnits, float hUnits)
        {
            // K converts map units to screen pixels.
            float k = MapBig.K;
            float w = wUnits * k, h = hUnits * k;
            UiFit.Box free = MapBig.Layout.Free;
            float s = 1f;
            if (MapPrefs.LayoutOn && !free.Empty)
                s = Mathf.Clamp(Mathf.Min((free.X1 - free.X0) / w, (free.Y1 - free.Y0) / h), 0.7f, 1f);
            // The transform is written only when the scale really changes, so repeated calls with
            // the same fit leave it untouched.
            if (Mathf.Abs(rt.localScale.x - s) > 0.001f) rt.localScale = new Vector3(s, s, 1f);
            w *= s;
            h *= s;
            UiFit.Box area = Area(w, h);
            // Tries 24 px to the right of the point. For example, with at.x 900, w 360 and area.X1
            // 1200, 924 + 360 overflows, so x becomes 900 - 24 - 360 = 516.
            float x = at.x + 24f;
            if (x + w > area.X1) x = at.x - 24f - w;
            // Mathf.Max stops the upper bound falling below X0 when the area is narrower than the
            // window; the window then pins to the left edge.
            x = Mathf.Clamp(x, area.X0, Mathf.Max(area.X0, area.X1 - w));
            // The window is centred vertically on the point, then kept inside the area the same
            // way.
            float y = Mathf.Clamp(at.y - h / 2f, area.Y0, Mathf.Max(area.Y0, area.Y1 - h));
            // Rounds to whole pixels.
            rt.position = new Vector3(Mathf.Round(x), Mathf.Round(y), 0f);
        }

        // ---- pin dialog ------------------------------------------------------------------------

        static void BuildDialog()
        {
            // Sized in map units; Beside scales it to the screen.
            _dlg = UiKit.Rect("ValheimMMO_PinDialog", UiKit.Canvas, Vector2.zero, Vector2.zero, new Vector2(DialogW, DialogH), Vector2.zero);
            UiKit.Decorate(_dlg, false, true, 0f);

            _dlgTitle = UiKit.MakeText(_dlg, "NEW PIN", TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleLeft);
            UiKit.PlaceBox(_dlgTitle.rectTransform, 16f, 10f, 200f, 32f);
            // Right-aligned, so the distance grows backwards from the dialog's right edge.
            _dlgDist = UiKit.MakeText(_dlg, "", TextStyle.Small, Theme.TextDim, TextAnchor.MiddleRight);
            UiKit.PlaceBox(_dlgDist.rectTransform, 224f, 10f, 120f, 32f);

            _name = UiKit.Input(_dlg, "Name", "", new Vector2(0.5f, 1f), new Vector2(0f, -66f), 328f, InputField.ContentType.Standard, 40, 36f);
            _note = UiKit.Input(_dlg, "Note (optional)", "", new Vector2(0.5f, 1f), new Vector2(0f, -110f), 328f, InputField.ContentType.Standard, 160, 36f);

            // Lays the ten kind cells out five to a row, 68 apart across and 52 down. For example,
            // i = 7 gives column 2, row 1, so x = 152 and y = 188.
            for (int i = 0; i < 10; i++)
            {
                PinKind kind = PinKinds.All[i];
                int col = i % 5, rowi = i / 5;
                RectTransform cell = UiKit.Box("Type" + kind, _dlg, 16f + col * 68f, 136f + rowi * 52f, 56f, 48f);
                // The clickable image is the plate itself; the highlight lights up over it on hover.
                Image cellImg = UiKit.Img(cell, KitSprites.Rounded, Theme.RowFill, true);
                Image hi = UiKit.Img(UiKit.Stretch("Highlight", cell, 0f), KitSprites.Rounded, new Color(Theme.GoldBright.r, Theme.GoldBright.g, Theme.GoldBright.b, 0f), true);
                KindSel[i] = UiKit.Img(UiKit.Stretch("Selected", cell, 0f), KitSprites.Outline, Theme.GoldBright, true);
                KindIcon[i] = UiKit.Img(UiKit.Stretch("Icon", cell, 5f), null, Color.white, false);
                KindIcon[i].preserveAspect = true;
                // kind is a fresh local each pass, so each cell's click keeps its own kind.
                MapUi.OnClick(cellImg.gameObject, () => { _kind = kind; RefreshDialog(); });
                HoverFx hover = cell.gameObject.AddComponent<HoverFx>();
                hover.Highlight = hi;
                hover.HoverAlpha = 0.12f;
                // The tooltip text is built when it is shown, not when the cell is built.
                ItemTooltip.AttachText(cellImg.gameObject, () => PinKinds.Name(kind) + "\nSaved as Valheim's " + VanillaName(PinKinds.Vanilla(kind)) + " pin, so it still shows without the mod");
            }

            _typeLine = UiKit.MakeText(_dlg, "", TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft);
            UiKit.PlaceBox(_typeLine.rectTransform, 16f, 238f, 328f, 22f);
            UiKit.OneLine(_typeLine, 4);

            // Splits the 328-wide row evenly and centres a 24-unit swatch in each part. For
            // example, 8 colours give parts 41 wide and an inset of 8.5.
            float seg = 328f / PinKinds.ColorCount;
            for (int i = 0; i < PinKinds.ColorCount; i++)
            {
                // A C# for loop shares one variable across passes, so without this copy every
                // lambda would see the final value of i.
                int ci = i;
                RectTransform cell = UiKit.Box("Colour" + i, _dlg, 16f + i * seg + (seg - 24f) / 2f, 266f, 24f, 24f);
                ColorRing[i] = UiKit.Img(UiKit.Stretch("Ring", cell, -3f), KitSprites.RingThin, Theme.GoldBright, false);
                Image img = UiKit.Img(cell, KitSprites.Circle, PinKinds.ColorOf(i), false);
                MapUi.OnClick(img.gameObject, () => { _color = ci; RefreshDialog(); });
                ItemTooltip.AttachText(img.gameObject, () => PinKinds.ColorName(ci) + "\nThe pin's colour (only with the mod: without it the pin shows Valheim's own mark)");
            }

            // Only flips the working copy; the pin changes on Save.
            _compassTick = MapUi.MakeTick(_dlg, "Show on the compass", 302f, 28f, 16f, 16f, () => { _compass = !_compass; RefreshDialog(); },
                () => "Show on the compass\nThe compass bar shows this pin's direction");

            UiKit.Button(_dlg, "Save", ButtonKind.Primary, new Vector2(0f, 1f), new Vector2(289f, -362f), 110f, Save, true, false);
            UiKit.Button(_dlg, "Cancel", ButtonKind.Secondary, new Vector2(0f, 1f), new Vector2(174f, -362f), 100f, CloseDialog, true, false);
            // Reads _editing when clicked, so it deletes whichever pin is open then. Show hides
            // this button for new pins.
            _deleteBtn = UiKit.Button(_dlg, "Delete", ButtonKind.Danger, new Vector2(0f, 1f), new Vector2(61f, -362f), 90f, () => AskDelete(_editing, true), true, false);

            // Built hidden; resetting _iconsColor makes the first RefreshDialog paint the icons.
            _dlg.gameObject.SetActive(false);
            _iconsColor = -1;
        }

        static string VanillaName(Minimap.PinType t)
        {
            // Names the vanilla pin type for the tooltip; any type not listed reads as "dot".
            switch (t)
            {
                case Minimap.PinType.Icon0: return "fire";
                case Minimap.PinType.Icon1: return "house";
                case Minimap.PinType.Icon2: return "hammer";
                case Minimap.PinType.Icon4: return "portal";
                default: return "dot";
            }
        }

        static void EnsureDialog()
        {
            if (_dlg == null) BuildDialog();
        }

        /// <summary>Drop a new pin at a world position. Pops up beside the cursor.</summary>
        public static void OpenNew(Vector3 world, Vector2 screen)
        {
            // With no canvas nothing opens and the working copy is left as it was.
            if (UiKit.Canvas == null) return;
            // Closing the menu first, with OpenMenu closing the dialog in turn, keeps only one of
            // the two open.
            CloseMenu();
            EnsureDialog();
            _editing = null;
            _pos = world;
            // The kind starts from MapPins.PlaceKind and the colour from MapPrefs.SelectedColor;
            // the compass flag starts off.
            _kind = MapPins.PlaceKind(Minimap.instance);
            _color = MapPrefs.SelectedColor;
            _compass = false;
            _name.text = "";
            _note.text = "";
            Show(screen, true);
        }

        /// <summary>Drop a pin on the player's own spot, from the keyboard. The new-pin dialog opens
        /// beside the player's mark on the map.</summary>
        public static void OpenNewHere()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Vector3 world = p.transform.position;
            Vector2 at;
            // WorldScreen fails when the position is not on screen.
            if (!MapBig.WorldScreen(Minimap.instance, world, out at))
            {
                // The player is off the maximised map: fall back to the middle of the free space.
                UiFit.Box box = MapBig.Layout.Free;
                at = new Vector2((box.X0 + box.X1) / 2f, (box.Y0 + box.Y1) / 2f);
            }
            OpenNew(world, at);
        }

        /// <summary>Edit a pin. Focus 2 puts the cursor in the note; otherwise it goes to the name.</summary>
        public static void OpenEdit(Minimap.PinData pin, int focus)
        {
            // The dialog is loaded from the pin's metadata.
            if (pin == null || UiKit.Canvas == null) return;
            CloseMenu();
            EnsureDialog();
            MapPins.Meta m = MapPins.MetaOf(pin);
            _editing = pin;
            _pos = pin.m_pos;
            _kind = m.Kind;
            _color = m.Color;
            _compass = m.Compass;
            // The name box gets the shown form, so saving writes that text back in place of any
            // localisation token.
            _name.text = Shown(pin.m_name);
            _note.text = m.Note ?? "";
            Vector2 at;
            // A pin off the visible map opens the dialog beside the pointer instead.
            if (!MapBig.WorldScreen(Minimap.instance, pin.m_pos, out at)) at = ZInput.pointerPosition;
            Show(at, false);
            // Show already focused the name, so only focus 2 changes anything here; 0 and 1 both
            // leave the name focused.
            if (focus == 2) { _note.Select(); _note.ActivateInputField(); }
        }

        static void Show(Vector2 at, bool isNew)
        {
            _dlgTitle.text = Theme.Caps(isNew ? "New pin" : "Edit pin");
            Player p = Player.m_localPlayer;
            // Distance is measured on the ground plane once, when the dialog opens, and is not
            // updated while it stays open.
            _dlgDist.text = p != null ? MapWaypoint.DistanceText(Utils.DistanceXZ(p.transform.position, _pos)) + " away" : "";
            _deleteBtn.gameObject.SetActive(!isNew);
            _dlg.gameObject.SetActive(true);
            // Last sibling draws on top of the other canvas children.
            _dlg.SetAsLastSibling();
            // Placed after activation, so Beside works on the live window.
            Beside(_dlg, at, DialogW, DialogH);
            // Registers CloseDialog with the window stack, with a check that reports whether the
            // dialog is still open.
            UI.Pad.MmoWindowStack.PushFrame("pindialog", CloseDialog, () => DialogOpen);
            RefreshDialog();
            _name.Select();
            _name.ActivateInputField();
        }

        static void RefreshDialog()
        {
            // Kind icons are redrawn only when the colour changes, since each sprite depends on
            // the colour.
            if (_iconsColor != _color)
            {
                _iconsColor = _color;
                for (int i = 0; i < 10; i++) KindIcon[i].sprite = PinKinds.Sprite(PinKinds.All[i], _color);
            }
            // Exactly one kind cell shows the selection outline.
            for (int i = 0; i < 10; i++) KindSel[i].enabled = PinKinds.All[i] == _kind;
            for (int i = 0; i < ColorRing.Length; i++) if (ColorRing[i] != null) ColorRing[i].enabled = i == _color;
            // For a shared pin the line also names who shared it and warns that saving makes it
            // the user's own.
            _typeLine.text = PinKinds.Name(_kind) + " · " + PinKinds.ColorName(_color)
                + (_editing != null && MapPins.IsShared(_editing) ? " · " + MapPins.SharedBy(_editing) + " (saving makes it yours)" : "");
            _compassTick.Set(_compass);
        }

        static void Save()
        {
            // Guards against Enter or a test hook arriving after the dialog has closed.
            if (!DialogOpen) return;
            string name = _name.text;
            string note = _note.text;
            if (_editing != null) MapPins.Edit(_editing, name, _kind, _color, note, _compass);
            else MapPins.Create(_pos, name, _kind, _color, note, _compass);
            // Stores the chosen colour in the PinColor setting when that setting exists.
            if (MapPrefs.PinColor != null) MapPrefs.PinColor.Value = _color;
            CloseDialog();
            // The list refreshes on the next Tick, so the new or changed pin shows.
            _nextList = 0f;
        }

        public static void CloseDialog()
        {
            // Closing twice is harmless; only the first close stamps _closedFrame.
            if (!DialogOpen) return;
            _dlg.gameObject.SetActive(false);
            _editing = null;
            // Captures uses this stamp to swallow keys on this frame and the next.
            _closedFrame = Time.frameCount;
            // Hides any tooltip left over from a dialog control.
            ItemTooltip.Hide();
        }

        /// <summary>Deleting a pin always asks first.</summary>
        static void AskDelete(Minimap.PinData pin, bool fromDialog)
        {
            if (pin == null) return;
            // Unnamed pins read "this pin"; named ones are quoted in their shown form.
            string named = string.IsNullOrEmpty(pin.m_name) ? "this pin" : "\"" + Shown(pin.m_name) + "\"";
            ConfirmDialog.Show("Delete pin", "Delete " + named + " from your map?", "Delete", () =>
            {
                // Runs only when the user confirms; the pin is the one captured when the question
                // was asked.
                MapPins.Delete(pin);
                if (fromDialog) CloseDialog();
                _nextList = 0f;
            }, true, "Cancel");
        }

        // ---- right-click menu ------------------------------------------------------------------

        static readonly string[] MenuItems = { "Rename", "Change icon and colour", "Edit note", "Set as waypoint", "", "Delete" };

        static void BuildMenu()
        {
            // Height is a 34 header, 30 per item and an 8 bottom margin less 2: 34 + 6 × 30 + 6 =
            // 220.
            float h = 34f + MenuItems.Length * 30f + 8f - 2f;
            _menu = UiKit.Rect("ValheimMMO_PinMenu", UiKit.Canvas, Vector2.zero, Vector2.zero, new Vector2(MenuW, h), Vector2.zero);
            UiKit.Plate(_menu, 0.97f, true);
            _menuTitle = UiKit.MakeText(_menu, "", TextStyle.SmallBold, Theme.GoldBright, TextAnchor.MiddleLeft);
            UiKit.PlaceBox(_menuTitle.rectTransform, 12f, 8f, 212f, 24f);
            UiKit.OneLine(_menuTitle, 4);
            for (int i = 0; i < MenuItems.Length; i++)
            {
                int item = i;
                bool danger = i == MenuItems.Length - 1;
                Text t = UiKit.Fill(UiKit.Row(_menu, 34f + i * 30f, 28f, false, () => MenuPick(item), 6f, 6f, danger ? Theme.RimDanger : (Color?)null), MenuItems[i], TextStyle.Small, danger ? Theme.TextDanger : Theme.Text, TextAnchor.MiddleLeft, 14f, 0f, 6f, 0f);
                t.fontSize = 15;
                // Keeps the compass row's text so OpenMenu can switch its wording.
                if (i == 4) _menuCompass = t;
            }
            _menu.gameObject.SetActive(false);
        }

        public static void OpenMenu(Minimap.PinData pin, Vector2 at)
        {
            if (pin == null || UiKit.Canvas == null) return;
            CloseDialog();
            if (_menu == null) BuildMenu();
            _menuPin = pin;
            // Unnamed pins are titled by their kind.
            _menuTitle.text = string.IsNullOrEmpty(pin.m_name) ? PinKinds.Name(MapPins.MetaOf(pin).Kind) : Shown(pin.m_name);
            _menuCompass.text = MapPins.MetaOf(pin).Compass ? "Hide from the compass" : "Show on the compass";
            _menu.gameObject.SetActive(true);
            _menu.SetAsLastSibling();
            UI.Pad.MmoWindowStack.PushFrame("pinmenu", CloseMenu, () => MenuOpen);
            // Placed with the height stored on the menu, which is already in map units.
            Beside(_menu, at, MenuW, _menu.sizeDelta.y);
        }

        public static void CloseMenu()
        {
            if (!MenuOpen) return;
            _menu.gameObject.SetActive(false);
            _menuPin = null;
            // Same key-swallowing stamp as CloseDialog.
            _closedFrame = Time.frameCount;
        }

        public static void MenuPick(int item)
        {
            // The pin is copied before CloseMenu clears _menuPin.
            Minimap.PinData pin = _menuPin;
            CloseMenu();
            if (pin == null) return;
            switch (item)
            {
                case 0: OpenEdit(pin, 1); break;
                case 1: OpenEdit(pin, 0); break;
                case 2: OpenEdit(pin, 2); break;
                // Sets the waypoint, then tells MapFilter that something changed.
                case 3: MapWaypoint.Set(pin.m_pos); MapFilter.Changed(); break;
                case 4:
                    MapPins.Meta m = MapPins.MetaOf(pin);
                    // Toggles the compass by saving the pin again with every other field
                    // unchanged.
                    MapPins.Edit(pin, pin.m_name, m.Kind, m.Color, m.Note, !m.Compass);
                    break;
                case 5: AskDelete(pin, false); break;
            }
        }

        // ---- pin list (a panel of the big map's free space, not a window of its own) ------------

        public static void ToggleList()
        {
            // Flips only the preference; RequestLayout makes the next layout pass call PlaceList
            // to show or hide the panel.
            if (MapPrefs.PinList != null) MapPrefs.PinList.Value = !MapPrefs.PinList.Value;
            _nextList = 0f;
            MapBig.RequestLayout();
        }

        static void BuildList()
        {
            // The pool and cached counters are reset, so nothing from an earlier panel is reused.
            Rows.Clear();
            _listShown = -1;
            _stripColor = -1;
            // The starting size is replaced by PlaceList.
            _list = UiKit.Rect("ValheimMMO_PinList", UiKit.Canvas, Vector2.zero, Vector2.zero, new Vector2(330f, 500f), Vector2.zero);
            UiKit.Plate(_list, 0.94f, true);

            Text head = UiKit.MakeText(_list, "Your pins", TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleLeft);
            head.rectTransform.anchorMin = head.rectTransform.anchorMax = head.rectTransform.pivot = new Vector2(0f, 1f);
            head.rectTransform.anchoredPosition = new Vector2(12f, -8f);
            head.rectTransform.sizeDelta = new Vector2(160f, 30f);
            _listCount = UiKit.MakeText(_list, "", TextStyle.Small, Theme.TextDim, TextAnchor.MiddleRight);
            _listCount.rectTransform.anchorMin = _listCount.rectTransform.anchorMax = _listCount.rectTransform.pivot = new Vector2(1f, 1f);
            _listCount.rectTransform.anchoredPosition = new Vector2(-46f, -8f);
            _listCount.rectTransform.sizeDelta = new Vector2(110f, 30f);
            Component close = UiKit.IconButton(_list, KitSprites.Cross, 26f, ToggleList, false, null, true);
            UiKit.Place((RectTransform)close.transform, new Vector2(1f, 1f), new Vector2(-12f, -10f), new Vector2(26f, 26f), new Vector2(1f, 1f));
            ItemTooltip.AttachText(close.gameObject, () => "Close the list");

            _search = UiKit.Input(_list, "Search names and notes", "", new Vector2(0.5f, 1f), new Vector2(0f, -60f), 306f, InputField.ContentType.Standard, 40, 32f);
            // Each keystroke schedules a refresh for the next Tick rather than filtering at once.
            _search.onValueChanged.AddListener(_ => _nextList = 0f);

            // Type toggles, one strip wide: a blue pin lost among a world of red ones can be hidden
            // without hiding everything. The strip is as wide as the search box above it.
            float seg = 306f / 10;
            for (int i = 0; i < 10; i++)
            {
                PinKind kind = PinKinds.All[i];
                RectTransform cell = UiKit.Rect("Strip" + kind, _list, new Vector2(0f, 1f), new Vector2(12f + i * seg + (seg - 26f) / 2f, -84f), new Vector2(26f, 26f), new Vector2(0f, 1f));
                StripIcon[i] = UiKit.Img(cell, null, Color.white, false);
                StripIcon[i].preserveAspect = true;
                // Flips that kind's visibility on the maps, not just in the list.
                MapUi.OnClick(cell.gameObject, () => { MapPrefs.SetKindShown(kind, !MapPrefs.KindShown(kind)); _nextList = 0f; });
                ItemTooltip.AttachText(cell.gameObject, () => PinKinds.Name(kind) + "\nClick to " + (MapPrefs.KindShown(kind) ? "hide" : "show") + " these pins on the maps");
            }

            // The body fills the panel below the first 120 units, which hold the header, search
            // box and strip.
            _content = UiKit.ScrollView(UiKit.Stretch("Body", _list, 12f, 120f, 8f, 12f), out _scroll);
            _empty = UiKit.Note(_content, 8f, "No pins yet. Pick a type on the right, then double-click the map.", 48f, TextAnchor.MiddleCenter, null, 0f, 0f);
            _empty.horizontalOverflow = HorizontalWrapMode.Wrap;
            _list.gameObject.SetActive(false);
        }

        /// <summary>
        /// Place the list panel inside the free box, sized in the map's own scale so it reads alongside it.
        /// </summary>
        public static void PlaceList(UiFit.Box box, float k)
        {
            // Hidden when the preference is off, the box is empty or the layout is off.
            if (!ListOpen || box.Empty || !MapPrefs.LayoutOn)
            {
                if (_list != null && _list.gameObject.activeSelf) _list.gameObject.SetActive(false);
                return;
            }
            if (_list == null) BuildList();
            if (!_list.gameObject.activeSelf)
            {
                _list.gameObject.SetActive(true);
                // A panel that has just appeared refreshes on the next Tick.
                _nextList = 0f;
            }
            Vector3 pos = new Vector3(box.X0, box.Y0, 0f);
            // Moves only when the shift is more than half a pixel (squared distance 0.25).
            if ((_list.position - pos).sqrMagnitude > 0.25f) _list.position = pos;
            // Converts pixels back to units. For example, a box 400 px wide at k = 1.25 gives 320
            // units.
            Vector2 size = new Vector2((box.X1 - box.X0) / k, (box.Y1 - box.Y0) / k);
            if ((_list.sizeDelta - size).sqrMagnitude > 0.01f) _list.sizeDelta = size;
        }

        /// <summary>The user's pins still on the map, filtered by the search, nearest first.</summary>
        static void Matching(string search)
        {
            Found.Clear();
            List<Minimap.PinData> all = MapFilter.Pins(Minimap.instance);
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                Minimap.PinData p = all[i];
                // Only the user's pins are listed.
                if (!MapPins.IsUser(p)) continue;
                if (!string.IsNullOrEmpty(search))
                {
                    MapPins.Meta m = MapPins.MetaOf(p);
                    // Matches a case-insensitive substring of the stored name or the note; the
                    // name is matched as stored, not in its shown form.
                    bool hit = (p.m_name != null && p.m_name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                               || (m.Note != null && m.Note.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!hit) continue;
                }
                Found.Add(p);
            }
            Player pl = Player.m_localPlayer;
            // With no player, distances are measured from the world origin.
            _from = pl != null ? pl.transform.position : Vector3.zero;
            Found.Sort(Sorter);
        }

        static RowView Row(int i)
        {
            // Rows are created on demand up to index i, each stacked 50 units below the last (46
            // high plus a 4 gap). For example, row 3 starts at 150.
            while (Rows.Count <= i)
            {
                RowView v = new RowView();
                // The handlers read v.Pin when clicked, so a reused row acts on its current pin
                // and does nothing while it is cleared.
                v.Rt = UiKit.Row(_content, Rows.Count * (RowH + RowGap), RowH, false, () => { if (v.Pin != null) MapBig.CentreOn(v.Pin.m_pos); }, 0f, 0f);
                v.Icon = UiKit.Img(UiKit.InRow("Icon", v.Rt, 6f, 30f, 30f, false), null, Color.white, false);
                v.Icon.preserveAspect = true;
                // Two lines: the pin's name, and its distance with the note or who shared it.
                v.Name = UiKit.RowText(v.Rt, "", TextStyle.SmallBold, 42f, 150f, Theme.Text, false, 20f, 9f);
                v.Name.fontSize = 15;
                UiKit.OneLine(v.Name, 4);
                v.Sub = UiKit.RowText(v.Rt, "", TextStyle.Caption, 42f, 150f, Theme.TextDim, false, 18f, -9f);
                v.Sub.fontSize = 13;
                UiKit.OneLine(v.Sub, 2);
                // The three buttons sit 6, 36 and 66 from the right edge, one 26-unit button plus
                // a 4 gap apart.
                IconButtonIn(v.Rt, KitSprites.Cross, 6f, () => AskDelete(v.Pin, false), () => "Delete\nRemoves the pin (asks first)");
                IconButtonIn(v.Rt, MapIcons.Waypoint(), 36f, () => { if (v.Pin != null) { MapWaypoint.Set(v.Pin.m_pos); MapFilter.Changed(); } }, () => "Set as waypoint\nThe minimap points you there");
                IconButtonIn(v.Rt, MapIcons.UiTarget(), 66f, () => { if (v.Pin != null) MapBig.CentreOn(v.Pin.m_pos); }, () => "Show on the map\nCentres the big map on this pin");
                ItemTooltip.AttachText(v.Rt.gameObject, () => v.Pin == null ? "" : RowTip(v.Pin));
                Rows.Add(v);
            }
            return Rows[i];
        }

        /// <summary>A row's three buttons, sat from the right edge so the name keeps the width.</summary>
        static void IconButtonIn(RectTransform row, Sprite icon, float fromRight, Action onClick, Func<string> tip)
        {
            // Built at 26 units with a white tint.
            Component b = UiKit.IconButton(row, icon, 26f, onClick, false, Color.white, true);
            UiKit.PlaceInRow((RectTransform)b.transform, fromRight, 26f, 26f, true);
            ItemTooltip.AttachText(b.gameObject, tip);
        }

        // The row's tooltip: the full name, the type, the note and who shared the pin.
        static string RowTip(Minimap.PinData p)
        {
            MapPins.Meta m = MapPins.MetaOf(p);
            // Unnamed pins put the kind name on the first line.
            string line = (string.IsNullOrEmpty(p.m_name) ? PinKinds.Name(m.Kind) : p.m_name) + "\n" + PinKinds.Name(m.Kind);
            if (!string.IsNullOrEmpty(m.Note)) line += "\n" + m.Note;
            string by = MapPins.SharedBy(p);
            if (by != null) line += "\n" + by;
            return line + "\nClick to centre the map on it";
        }

        static void RefreshList()
        {
            // A null search lists every user pin.
            Matching(_search != null ? _search.text : null);
            int n = Found.Count;
            // The count text, empty note and scroll height are rewritten only when the match count
            // changes.
            if (n != _listShown)
            {
                _listShown = n;
                _listCount.text = n == 1 ? "1 pin" : n + " pins";
                _empty.gameObject.SetActive(n == 0);
                if (n == 0) _empty.text = string.IsNullOrEmpty(_search.text) ? "No pins yet. Pick a type on the right, then double-click the map." : "No pin matches.";
                // The content keeps at least one row of height, so the empty note has room.
                UiKit.SetScrollHeight(_content, Mathf.Max(n, 1) * (RowH + RowGap));
            }
            int sel = MapPrefs.SelectedColor;
            for (int i = 0; i < 10; i++)
            {
                // A strip sprite is rebuilt on a colour change, when it is missing, or while
                // PinKinds.Ready reports it is not ready, so a late sprite is picked up on a later
                // refresh.
                if (_stripColor != sel || StripIcon[i].sprite == null || !PinKinds.Ready(PinKinds.All[i], sel))
                    StripIcon[i].sprite = PinKinds.Sprite(PinKinds.All[i], sel);
                // Hidden kinds are drawn faded, at 30% alpha.
                StripIcon[i].color = new Color(1f, 1f, 1f, MapPrefs.KindShown(PinKinds.All[i]) ? 1f : 0.3f);
            }
            _stripColor = sel;
            for (int i = 0; i < n; i++)
            {
                RowView v = Row(i);
                Minimap.PinData p = Found[i];
                if (!v.Rt.gameObject.activeSelf) v.Rt.gameObject.SetActive(true);
                // Texts are only rewritten when the pin, its name, its distance or its note changed.
                bool changed = !ReferenceEquals(v.Pin, p);
                v.Pin = p;
                if (v.Icon.sprite != p.m_icon) v.Icon.sprite = p.m_icon;
                bool shared = MapPins.IsShared(p);
                // Shared pins are faded to 0.6 and hidden kinds to 0.35.
                v.Icon.color = new Color(1f, 1f, 1f, shared ? 0.6f : (MapPrefs.KindShown(MapPins.KindOf(p)) ? 1f : 0.35f));
                string name = string.IsNullOrEmpty(p.m_name) ? "(" + PinKinds.Name(MapPins.KindOf(p)) + ")" : p.m_name;
                if (changed || name != v.NameShown) { v.NameShown = name; v.Name.text = name; }
                // Shared pins are dimmed; checked pins are muted.
                Color nameColor = shared ? Theme.TextDim : (p.m_checked ? Theme.TextMuted : Theme.Text);
                if (v.Name.color != nameColor) v.Name.color = nameColor;
                MapPins.Meta m = MapPins.MetaOf(p);
                // Rounds to the nearest 10 m so small moves do not rewrite the text. For example,
                // 237 m gives 23.7, then 24, then 240.
                int dist = Mathf.RoundToInt(Utils.DistanceXZ(p.m_pos, _from) / 10f) * 10;
                // The note is compared by reference, so a newly assigned string counts as a change
                // even when its text is the same.
                if (changed || dist != v.DistShown || !ReferenceEquals(m.Note, v.NoteShown))
                {
                    v.DistShown = dist;
                    v.NoteShown = m.Note;
                    string line = MapWaypoint.DistanceText(dist);
                    if (shared) line += " · " + MapPins.SharedBy(p);
                    else if (!string.IsNullOrEmpty(m.Note)) line += " · " + m.Note;
                    v.Sub.text = line;
                }
            }
            for (int i = n; i < Rows.Count; i++)
            {
                // Leftover rows are hidden and their pin cleared, so their buttons do nothing.
                if (Rows[i].Rt.gameObject.activeSelf) { Rows[i].Rt.gameObject.SetActive(false); Rows[i].Pin = null; }
            }
        }

        /// <summary>Escape order: close dialog, close menu (the map handler does the rest).</summary>
        public static void Tick(Minimap mm)
        {
            // Escape is ignored while a confirmation is open, and on the frame the confirmation
            // itself took it.
            bool esc = ZInput.GetKeyDown(KeyCode.Escape, false) && !ConfirmDialog.IsOpen && ConfirmDialog.EscFrame != Time.frameCount;
            if (DialogOpen)
            {
                if (esc) CloseDialog();
                else if (ZInput.GetKeyDown(KeyCode.Return, false) || ZInput.GetKeyDown(KeyCode.KeypadEnter, false))
                    if (!ConfirmDialog.IsOpen) Save();
            }
            if (MenuOpen)
            {
                if (esc) CloseMenu();
                else if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
                    if (!OverRt(_menu, ZInput.pointerPosition)) CloseMenu();
                // The menu also closes once its pin is no longer among the filtered pins, for
                // example after it was deleted.
                if (_menuPin != null && MapFilter.Pins(mm) != null && !MapFilter.Pins(mm).Contains(_menuPin)) CloseMenu();
            }
            // Runs on unscaled time, so the list refreshes even when game time is stopped.
            if (_list != null && _list.gameObject.activeSelf && Time.unscaledTime >= _nextList)
            {
                _nextList = Time.unscaledTime + 0.5f;
                RefreshList();
            }
        }

        /// <summary>Fingerprint for the state dump.</summary>
        public static object State()
        {
            // Only rows that are currently shown are recorded.
            List<object> rows = new List<object>();
            if (_list != null && _list.gameObject.activeSelf)
                for (int i = 0; i < Rows.Count; i++)
                    if (Rows[i].Rt.gameObject.activeSelf) rows.Add(new { t = Rows[i].Name.text, s = Rows[i].Sub.text });
            // Window boxes are included only for windows that are open.
            return new
            {
                dialog = DialogOpen, pin = _editing != null ? _editing.m_name : null, kind = _kind.ToString(), color = _color,
                compass = _compass, nameText = _name != null ? _name.text : null, noteText = _note != null ? _note.text : null,
                frame = DialogOpen ? UiFit.ScreenBox(_dlg, null).Ints : null,
                menu = MenuOpen, pinName = _menuPin != null ? _menuPin.m_name : null, menuBox = MenuOpen ? UiFit.ScreenBox(_menu, null).Ints : null,
                list = _list != null && _list.gameObject.activeSelf, listMode = ListOpen, listBox = _list != null && _list.gameObject.activeSelf ? UiFit.ScreenBox(_list, null).Ints : null,
                search = _search != null ? _search.text : null, rows,
                keysCaptured = Captures
            };
        }

        // ---- test hooks ------------------------------------------------------------------------

        public static bool TestFill(string name, string note, string kind, int? color, bool? compass, bool save, bool cancel)
        {
            // Returns false and changes nothing when the dialog is closed.
            if (!DialogOpen) return false;
            if (name != null) _name.text = name;
            if (note != null) _note.text = note;
            // Kind names that are not PinKind members are ignored.
            if (kind != null && Enum.IsDefined(typeof(PinKind), kind)) _kind = (PinKind)Enum.Parse(typeof(PinKind), kind);
            if (color.HasValue) _color = PinKinds.ClampColor(color.Value);
            if (compass.HasValue) _compass = compass.Value;
            RefreshDialog();
            // When both are set, save wins over cancel.
            if (save) Save(); else if (cancel) CloseDialog();
            return true;
        }

        public static void TestSearch(string text)
        {
            if (_search != null) _search.text = text ?? "";
            _nextList = 0f;
            // Refreshes straight away when the list is visible, rather than waiting for Tick.
            if (_list != null && _list.gameObject.activeSelf) RefreshList();
        }

        /// <summary>
        /// Holds a pooled row's controls and the values last written to it, so RefreshList can skip
        /// unchanged text.
        /// </summary>
        sealed class RowView
        {
            public RectTransform Rt;
            public Image Icon;
            public Text Name;
            public Text Sub;
            public Minimap.PinData Pin;
            public string NameShown;
            public string NoteShown;
            /// <summary>
            /// Starts below any real rounded distance, so the first refresh always writes the text.
            /// </summary>
            public int DistShown = int.MinValue;
        }

        sealed class ByDistance : IComparer<Minimap.PinData>
        {
            public int Compare(Minimap.PinData a, Minimap.PinData b)
            {
                // Orders pins by ground-plane distance from _from, nearest first.
                return Utils.DistanceXZ(a.m_pos, _from).CompareTo(Utils.DistanceXZ(b.m_pos, _from));
            }
        }
    }
}
