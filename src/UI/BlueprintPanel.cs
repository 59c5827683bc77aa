/*
 * A static bench panel that is run by calling Tick every frame. Tick places the bench button and
 * runs the viewer and chooser windows. While the main window is up, it closes it when the player
 * or bench is gone or Escape is pressed, draws the gold box round the bench on the Save tab, and
 * recounts pieces twice a second. It rebuilds the window's content whenever a signature string of
 * everything shown changes, and setting _built to null forces that rebuild on the next Tick. The
 * Save tab sends name and size to BlueprintClient.Save, the list tab reads the JSON in
 * BlueprintClient.MineState, and the chooser hands the picked item to BlueprintClient.Begin.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Building;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Blueprints: you draw a build round the bench at your anchor, name it, and lay the same
    /// picture out as ghosts next to another bench. One tab saves, the other lists your saved
    /// blueprints. Opened by the panel's own bench button, and closeable with it.
    /// </summary>
    public static class BlueprintPanel
    {
        /// <summary>
        /// Size of the main window; the viewer uses Height for both sides, so it comes out square.
        /// </summary>
        private const float Width = 760f, Height = 640f;

        private static UiWindow? _win;
        /// <summary>
        /// 0 is the Save tab and 1 the list tab, in the order given to SetTabs.
        /// </summary>
        private static int _tab;
        /// <summary>
        /// Signature of the state the content was last built from; null never matches, so it forces
        /// a rebuild on the next Tick.
        /// </summary>
        private static string? _built;

        /// <summary>
        /// Kept apart from the input field because that field is destroyed with the content on
        /// every rebuild.
        /// </summary>
        private static string _nameText = "";
        private static InputField? _name;

        /// <summary>
        /// Requested box in metres, with the steppers moving each by 2 m; the rest of the panel
        /// reads it only through Area, so it is always clamped first.
        /// </summary>
        private static float _w = 10f, _d = 10f, _h = 8f;
        private static string? _status;
        private static Button? _open;
        private static LineRenderer? _outline;
        /// <summary>
        /// Scratch array for GetWorldCorners, reused every frame instead of allocating.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        // How many pieces would be saved, counted again only occasionally so dragging a stepper
        // stays cheap.
        private static int _estimate = -1;
        /// <summary>
        /// Time after which the next recount is allowed; starting at 0 lets the first Tick on the
        /// Save tab count at once.
        /// </summary>
        private static float _estimateAt;

        // The viewer window, closed by hand or when the book shuts.
        private static UiWindow? _viewWin;
        /// <summary>
        /// Disposed and replaced on every View call, and disposed on CloseView.
        /// </summary>
        private static ValheimMMO.Building.BlueprintPreview.Viewer? _viewer;
        private static RawImage? _viewImage;
        private static Text? _viewText;
        /// <summary>
        /// Signature of what the viewer's title and text were last filled from, used like _built.
        /// </summary>
        private static string? _viewBuilt;

        // The chooser opens when a test print is in hand and more than one blueprint would work.
        private static UiWindow? _chooseWin;
        private static List<ItemDrop.ItemData>? _choices;

        /// <summary>
        /// Null when the button was never made or is hidden, so callers can use the result to tell
        /// whether it is on screen.
        /// </summary>
        public static RectTransform? OpenButtonRt =>
            _open != null && _open!.gameObject.activeInHierarchy
                ? (RectTransform)_open.transform
                : null;

        /// <summary>The panel owns Escape and clicks while it is up.</summary>
        public static bool IsOpen => _win != null && _win.IsOpen;

        /// <summary>
        /// The outline, the count and the Save text read x as width, z as depth and y as height.
        /// </summary>
        public static Vector3 Area => Blueprints.ClampArea(_w, _d, _h);

        /// <summary>
        /// -1 until the first count, shown as "..." and never treated as over the limit.
        /// </summary>
        public static int Estimate => _estimate;

        /// <summary>
        /// Clearing _built and _status makes the next Tick rebuild without a stale message, and the
        /// list is asked for again.
        /// </summary>
        public static void Open()
        {
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("BlueprintPanel", Width, Height, Close, true, false);
            _win.DocksBesideBags = true;
            _win.Open();
            _built = null;
            _status = null;
            BlueprintClient.RefreshMine();
        }

        /// <summary>
        /// The outline is hidden even when the window is already shut, so a leftover outline still
        /// goes away.
        /// </summary>
        public static void Close()
        {
            // Remember the name being typed, so a close and a reopen keeps it.
            if (_name != null) _nameText = _name.text;
            Outline(null);
            if (!IsOpen) return;
            _win!.Close(true);
        }

        /// <summary>
        /// While the bench is up: keep the outline drawn, notice that the bench has been taken
        /// away, and close on Escape.
        /// </summary>
        public static void Tick()
        {
            // These run before the IsOpen check so the button, viewer and chooser work while the
            // main panel is shut.
            OpenButton();
            TickViewer();
            TickChooser();
            if (!IsOpen) { Outline(null); return; }

            var p = Player.m_localPlayer;
            var b = BlueprintClient.Bench(p);
            // Escape is ignored while a text field has focus, so pressing it in the name field
            // does not close the panel.
            if (p == null || b == null || (!UiKit.Typing && UiKit.EscPressed())) { Close(); return; }

            // The outline is only drawn while saving: it says what will be copied.
            Outline(_tab == 0 ? b : null);

            // Count the pieces again only now and then, and only on the Save tab.
            if (_tab == 0 && Time.unscaledTime > _estimateAt)
            {
                // A recount scans pieces near the bench, so it runs at most every half second
                // however fast the steppers change.
                _estimateAt = Time.unscaledTime + 0.5f;
                _estimate = Count(b);
            }

            var latest = BlueprintClient.Messages.LastOrDefault() ?? "";
            // Joins every value the content shows; for example "0|10|10|8|37|3||Saved.|42". A
            // change in any one, including the inventory item count, rebuilds the content.
            var sig = $"{_tab}|{_w}|{_d}|{_h}|{_estimate}|{BlueprintClient.Version}|{_status}|{latest}|{(p.GetInventory().GetAllItems().Count)}";
            if (sig != _built) Rebuild(sig, p);
        }

        /// <summary>
        /// Reads the typed name before the old content goes, and clears _name so nothing reads the
        /// dead field; BuildSave sets it again on the Save tab.
        /// </summary>
        private static void Rebuild(string sig, Player p)
        {
            // Keep what is typed before the content is thrown away.
            if (_name != null) _nameText = _name.text;
            _name = null;
            _built = sig;
            ItemTooltip.Hide();

            _win!.SetTitle("Blueprints",
                Theme.Tint("Draw a build from your ward and lay it out again as plans. Each copy can be used once.", Theme.HexDim));
            // The tab callback forces a rebuild and asks for the list again when switching to the
            // list tab.
            _win.SetTabs(new[] { "Save", "Your blueprints" }, _tab, i => { _tab = i; _built = null; if (i == 1) BlueprintClient.RefreshMine(); });

            var content = _win.NewContent();
            // The footer is made before the tab body because BuildSave adds its save button to it.
            _win.NewFooter();

            if (_tab == 0) BuildSave(content);
            else BuildMine(content, p);

            // What the server last said, in gold, at the foot.
            var msg = _status ?? BlueprintClient.Messages.LastOrDefault();
            if (!string.IsNullOrEmpty(msg)) _win.FooterText(msg!, Theme.GoldBright);
        }

        // ---------- the Save tab ----------

        private static void Stepper(Flow f, RectTransform root, string label, float value, System.Action<float> set)
        {
            // The range follows the server setting.
            float max = Mathf.Max(4f, Blueprints.MaxSize.Value);
            // The maximum is never below 4 m, and each press moves the value 2 m within 2 m and
            // the maximum. With max 30, 10 goes to 8 or 12, and 2 stays 2 when pressed down. The
            // closures use the value from build time, which stays right because each press forces
            // a rebuild.
            var row = f.Strip(36f);
            UiKit.RowText(row, label, TextStyle.SmallBold, 0f, 160f, Theme.TextDim);
            UiKit.PlaceBox((RectTransform)UiKit.Stepper(row, $"{value:0} m", () => { set(Mathf.Clamp(value - 2f, 2f, max)); _built = null; },
                () => { set(Mathf.Clamp(value + 2f, 2f, max)); _built = null; }, new Vector2(0f, 1f), Vector2.zero, 200f).transform.parent, 170f, 1f, 200f, 34f);
        }

        private static void BuildSave(RectTransform root)
        {
            var f = new Flow(root);

            f.Header("Save the build round this workbench");
            f.Text("The server draws every piece inside the gold outline that stands in a ward where you may build: the bench is the anchor. " +
                   "Wards, portals, plants and placed items are not drawn, nor what chests hold.", TextStyle.Small, Theme.TextDim, TextAnchor.UpperLeft, 44f, 6f);

            f.Text("Name", TextStyle.SmallBold, Theme.TextDim, TextAnchor.MiddleLeft, 22f, 4f);
            // The input is placed by hand at the flow's current Y, then f.Space moves the flow
            // past it.
            _name = UiKit.Input(root, "Longhouse, watchtower...", _nameText, new Vector2(0f, 1f), Vector2.zero, 360f,
                InputField.ContentType.Standard, 32, 36f);
            UiKit.PlaceBox((RectTransform)_name.transform, 0f, f.Y, 360f, 36f);
            f.Space(48f);

            Stepper(f, root, "Width", _w, v => _w = v);
            Stepper(f, root, "Depth", _d, v => _d = v);
            Stepper(f, root, "Height", _h, v => _h = v);

            // Uses the clamped Area, so the text shows the size that will really be used rather
            // than the raw stepper values.
            var size = Area;
            f.Text(
                $"Area {size.x:0} x {size.z:0} m, {size.y:0} m high (2 m of it below the bench). " +
                $"At most {Blueprints.MaxSize.Value:0} m each way and {Blueprints.MaxPieces.Value} pieces.",
                TextStyle.Small, Theme.TextDim, TextAnchor.UpperLeft, 40f, 8f);

            var count = _estimate < 0 ? "..." : _estimate.ToString();
            // Only a finished count above MaxPieces turns the line red; -1 never does.
            var over = _estimate > Blueprints.MaxPieces.Value;
            f.Text($"Pieces in the outline: about {count}",
                over ? TextStyle.Caption : TextStyle.SmallBold, over ? Theme.Bad : Theme.Text, TextAnchor.MiddleLeft, 26f, 6f);
            f.Text("Saving gives you one copy. More copies cost " + GhostBuild.Describe(Blueprints.CopyPrice()) +
                   " each at a workbench. You may save one blueprint a minute.", TextStyle.Small, Theme.TextDim, TextAnchor.UpperLeft, 40f, 8f);

            _win!.FooterButton("Save blueprint", ButtonKind.Primary, () =>
            {
                // Reads the live field when there is one and stores the text, so a later rebuild
                // shows the same name.
                var t = _name != null ? _name.text : _nameText;
                _nameText = t;
                // A non-null return from Save is shown as the status instead of the waiting
                // message.
                _status = BlueprintClient.Save(t, _w, _d, _h) ?? "Drawing the blueprint...";
                _built = null;
            });
        }

        // ---------- the Your blueprints tab ----------

        private static void BuildMine(RectTransform root, Player _)
        {
            var state = BlueprintClient.MineState;
            var body = UiKit.ScrollView(root, out ScrollRect _);
            var f = new Flow(body);

            // MineState stays null until the server answers, so only a waiting note is drawn.
            if (state == null) { f.Note("Asking the server...", 40f, TextAnchor.MiddleCenter); UiKit.SetScrollHeight(body, f.Y); return; }

            // Entries that do not convert to BlueprintView are dropped, and a missing List gives
            // an empty list; a missing Max shows as 0.
            var list = (state["List"] as JArray)?.Select(t => t.ToObject<BlueprintView>())
                .Where(v => v != null).Select(v => v!).ToList() ?? new List<BlueprintView>();
            f.Header("Saved by you", $"{list.Count}/{((int?)state["Max"]).GetValueOrDefault()}");
            if (list.Count == 0) f.Note("You have no blueprints yet. Save one on the Save tab.", 40f, TextAnchor.MiddleCenter);

            // One price comes with the list and is shown on every Copy button.
            var price = (string?)state["Price"] ?? "";
            foreach (var v in list)
            {
                var row = f.Row(54f);
                UiKit.RowText(row, $"Blueprint: {v.Name}", TextStyle.BodyBold, 12f, 360f,
                    height: 22f, y: 11f);
                // Sizes are rounded up, so 9.2 shows as 10; one copy reads "1 copy made", three
                // read "3 copies made".
                UiKit.RowText(row, $"{v.Count} pieces  ·  {Mathf.CeilToInt(v.X)} x {Mathf.CeilToInt(v.Z)} m  ·  {v.Copies} cop{(v.Copies == 1 ? "y" : "ies")} made",
                    TextStyle.Caption, 12f, 360f, Theme.TextDim, height: 20f, y: -12f);

                // Each row's buttons keep their own blueprint id.
                var id = v.Id;
                UiKit.RowButton(row, "View", 8f, 80f, () => View(id), kind: ButtonKind.Secondary);
                UiKit.RowButton(row, $"Copy ({price})", 96f, 230f, () => { _status = BlueprintClient.Copy(id) ?? "Copying..."; _built = null; });
            }
            UiKit.SetScrollHeight(body, f.Y);
        }

        // ---------- the outline round the bench ----------

        private static void Outline(CraftingStation? bench)
        {
            // A null bench only hides the line renderer, which is kept for reuse.
            if (bench == null) { if (_outline != null) _outline!.gameObject.SetActive(false); return; }
            // Eight corners: four on the ground, four at the headroom.
            if (_outline == null)
            {
                // Made once and kept across scene loads, so it is never rebuilt.
                var go = new GameObject("ValheimMMO_BlueprintOutline");
                Object.DontDestroyOnLoad(go);
                _outline = go.AddComponent<LineRenderer>();
                // Unlit, drawn in the world.
                var shader = Shader.Find("Sprites/Default");
                _outline!.material = new Material(shader) { color = new Color(1f, 0.8f, 0.3f, 0.9f) };
                _outline!.widthMultiplier = 0.06f;
                _outline!.useWorldSpace = true;
                _outline!.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _outline!.receiveShadows = false;
            }
            if (!_outline!.gameObject.activeSelf) _outline!.gameObject.SetActive(true);

            var size = Area;
            var rot = bench!.transform;
            // Only the bench's turn about the vertical axis is used, so a tilted bench still gives
            // an upright box.
            var turn = Quaternion.Euler(0f, rot.rotation.eulerAngles.y, 0f);
            Vector3 P(float px, float py, float pz) => rot.position + turn * new Vector3(px, py, pz);
            float hx = size.x * 0.5f, hz = size.z * 0.5f;
            // The box reaches 2 m below the bench and size.y minus 2 above; with 10 by 8 by 10 the
            // corners sit at plus or minus 5 m, from -2 m up to 6 m.
            float y0 = -2f, y1 = size.y - 2f;
            var p0 = P(-hx, y0, -hz); var p1 = P(hx, y0, -hz); var p2 = P(hx, y0, hz); var p3 = P(-hx, y0, hz);
            var p4 = P(-hx, y1, -hz); var p5 = P(hx, y1, -hz); var p6 = P(hx, y1, hz); var p7 = P(-hx, y1, hz);
            // One unbroken line of 16 points covers all twelve edges of the box, drawing the
            // bottom, climbing to the top, then walking the remaining uprights; two edges are
            // drawn twice.
            var pts = new[] { p0, p1, p2, p3, p0, p4, p5, p6, p7, p4, p5, p1, p2, p6, p7, p3 };
            _outline!.positionCount = pts.Length;
            _outline!.SetPositions(pts);
        }

        // Pieces in the outline that could be saved: the same filter the server uses, so the
        // estimate and the save agree.
        private static int Count(CraftingStation bench)
        {
            var size = Area;
            var list = new List<Piece>();
            // The radius is half the box's floor diagonal plus 2 m, so every corner is inside it;
            // a 10 by 10 box gives about 9.07 m.
            Piece.GetAllPiecesInRadius(bench.transform.position, new Vector2(size.x, size.z).magnitude * 0.5f + 2f, list);
            var inverse = Quaternion.Euler(0f, -bench.transform.rotation.eulerAngles.y, 0f);
            int n = 0;
            foreach (var pc in list)
            {
                // Pieces with a creator of 0 are not counted.
                if (pc == null || pc!.GetCreator() == 0L) continue;
                // The offset is turned back by the bench's yaw so InArea can test it against an
                // unturned box.
                if (!Blueprints.InArea(inverse * (pc.transform.position - bench.transform.position), size)) continue;
                // When ZNetScene is missing no prefab is found, and nothing is counted.
                var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(pc!.gameObject)) : null;
                if (prefab != null && GhostBuild.WhyNotPlannable(prefab!) == null) n++;
            }
            return n;
        }

        // ---------- the open button ----------

        private static void OpenButton()
        {
            var inv = InventoryGui.instance;
            var p = Player.m_localPlayer;
            // The button shows only while the inventory is visible, the feature is enabled and a
            // bench is found.
            bool show = inv != null && p != null && UiKit.Canvas != null && InventoryGui.IsVisible()
                        && Blueprints.Enabled.Value && BlueprintClient.Bench(p) != null;
            if (!show)
            {
                if (_open != null && _open!.gameObject.activeSelf) _open!.gameObject.SetActive(false);
                return;
            }
            if (_open == null)
            {
                // Made once on the shared canvas; the click opens or closes the panel.
                _open = UiKit.Button(UiKit.Canvas!, "Blueprints", ButtonKind.Secondary, Vector2.zero, Vector2.zero, 180f, () =>
                {
                    if (IsOpen) Close(); else Open();
                });
                _open!.name = "ValheimMMO_BlueprintButton";
                ((RectTransform)_open!.transform).pivot = new Vector2(1f, 0f);
            }
            if (!_open!.gameObject.activeSelf) _open!.gameObject.SetActive(true);

            // On top of the reforge button when that is around, else at the inventory's top right.
            var rt = (RectTransform)_open!.transform;
            var reforge = ReforgePanel.ReforgeButton;
            Vector3 target;
            if (reforge != null)
            {
                reforge!.GetWorldCorners(Corners);
                // Corner 2 from GetWorldCorners is the top right, so the button's bottom-right
                // pivot sits 6 scaled units above the reforge button's top-right corner.
                target = new Vector3(Corners[2].x, Corners[2].y + 6f * rt.lossyScale.y, 0f);
            }
            else target = BagTabs.TopRight(inv!, rt.lossyScale.y);

            // Moves only when off by more than about 0.71 units, so the position is not rewritten
            // every frame.
            if ((rt.position - target).sqrMagnitude > 0.5f) rt.position = target;
        }

        // ---------- the viewer ----------

        public static bool ViewOpen => _viewWin != null && _viewWin.IsOpen;

        /// <summary>The picture on screen now, for the tab that draws models by hand.</summary>
        public static ValheimMMO.Building.BlueprintPreview.Viewer? CurrentView => ViewOpen ? _viewer : null;

        public static void View(string id)
        {
            // An empty id does nothing and leaves any current viewer as it was.
            if (string.IsNullOrEmpty(id)) return;
            if (_viewWin == null || !_viewWin.Alive)
                _viewWin = UiWindow.Create("BlueprintViewer", Height, Height, CloseView, true, false);
            // The old viewer is disposed before a new one takes its place, so one viewer is live
            // at a time.
            _viewer?.Dispose();
            _viewer = new ValheimMMO.Building.BlueprintPreview.Viewer(id, 900, 600);
            _viewWin.Open();
            _viewWin.Raise();
            // Forces TickViewer to fill in the title and text on the next frame.
            _viewBuilt = null;

            var content = _viewWin.NewContent();
            _viewWin.NoFooter();

            // The picture, square, and the written list underneath.
            var box = UiKit.Box("Picture", content, 0f, 0f, _viewWin.ContentWidth, 360f);
            UiKit.Inset(box);
            var img = UiKit.Stretch("Image", box.transform, 4f).gameObject.AddComponent<RawImage>();
            img.texture = _viewer.Texture;
            img.raycastTarget = true;
            // The drag component is handed the viewer, so dragging on the picture turns the build.
            img.gameObject.AddComponent<ValheimMMO.Building.BlueprintPreview.Drag>().View = _viewer;
            _viewImage = img;

            var textBox = UiKit.Box("Text", content, 0f, 372f, _viewWin.ContentWidth, _viewWin.ContentHeight - 372f);
            _viewText = UiKit.Fill(textBox, "", TextStyle.Small, Theme.Text, TextAnchor.UpperLeft);
            _viewText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _viewText.verticalOverflow = VerticalWrapMode.Truncate;
        }

        public static void CloseView()
        {
            // Disposes the viewer even when the window is already shut.
            _viewer?.Dispose();
            _viewer = null;
            if (_viewWin != null && _viewWin.IsOpen) _viewWin.Close(true);
        }

        private static void TickViewer()
        {
            if (!ViewOpen || _viewer == null) return;
            if (!UiKit.Typing && UiKit.EscPressed()) { CloseView(); return; }

            _viewer.Tick();

            var view = ValheimMMO.Building.BlueprintPreview.Known(_viewer.Id);
            // The text is rewritten only when the known blueprint, the preview version or the
            // refusal changes.
            var sig = (view != null ? view.Id + ValheimMMO.Building.BlueprintPreview.Version : "none")
                      + ValheimMMO.Building.BlueprintPreview.RefusalOf(_viewer.Id);
            if (sig == _viewBuilt) return;
            _viewBuilt = sig;

            _viewWin!.SetTitle(view != null ? $"Blueprint: {view.Name}" : "Blueprint",
                Theme.Tint("Drag the picture to turn the build.", Theme.HexDim));
            // Leading newlines from Lines are trimmed so the text starts at the top of the box.
            _viewText!.text = view == null ? "" : ValheimMMO.Building.BlueprintPreview.Lines(view.Id, null).TrimStart('\n');
            // With no known blueprint, a refusal is shown, or the waiting message when there is
            // none.
            if (view == null) _viewText.text = ValheimMMO.Building.BlueprintPreview.RefusalOf(_viewer.Id) ?? "Reading the drawing...";
        }

        // ---------- the test-print chooser ----------

        public static void Choose(List<ItemDrop.ItemData> items)
        {
            // Each call rebuilds the chooser's content for the new list of items.
            _choices = items;
            if (_chooseWin == null || !_chooseWin.Alive)
                _chooseWin = UiWindow.Create("BlueprintChooser", 520f, 480f, () => { if (_chooseWin!.IsOpen) _chooseWin.Close(true); }, true, false);
            _chooseWin.Open();
            _chooseWin.SetTitle("Lay out a blueprint", Theme.Tint("Pick the one to lay out where you stand.", Theme.HexDim));
            var content = _chooseWin.NewContent();
            _chooseWin.NoFooter();
            var body = UiKit.ScrollView(content, out ScrollRect _);
            var f = new Flow(body);

            foreach (var d in items)
            {
                // Each row's tooltip and button keep their own item.
                var it = d;
                var row = f.Row(48f);
                UiKit.RowText(row, Blueprints.Title(d), TextStyle.BodyBold, 12f, 300f);
                ItemTooltip.Attach(row.gameObject, () => it);
                // The chooser closes before laying out begins.
                UiKit.RowButton(row, "Lay out", 8f, 110f, () => { _chooseWin!.Close(true); BlueprintClient.Begin(it); }, kind: ButtonKind.Primary);
            }
            UiKit.SetScrollHeight(body, f.Y);
        }

        private static void TickChooser()
        {
            if (_chooseWin == null || !_chooseWin.IsOpen) return;
            // Escape closes the chooser unless a text field has focus.
            if (!UiKit.Typing && UiKit.EscPressed()) _chooseWin.Close(true);
        }

    }
}
