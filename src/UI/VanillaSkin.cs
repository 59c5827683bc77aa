/*
 * Restyles the game's 2D interface by swapping the sprite on each matching Image for a kit copy,
 * and can undo it. Tick is throttled by unscaled time. While the option is on, it rebuilds a list
 * of roots (live UI singletons plus the element prefabs rows are cloned from), classifies every
 * Image under them by sprite name or build-menu position, and swaps its sprite. It also tints
 * build-menu scrollbars and puts plates behind key hints. FitHintPlates restacks the hint entries
 * and sizes those plates. When the option goes off, RestoreAll uses the shared static records
 * (ByKit, Tinted, Plates, Hidden, Unstacked) to put everything back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    // Replaces vanilla's 2D wood panels with the mod's painted kit, per image
    // rather than per prefab. Vanilla keeps rewriting the sprite field, so
    // Tick redoes the pass a few times a second. Only components whose sprite
    // name is in our map are handled; everything else is left alone.
    // Turning the option off and back on works because vanilla's sprite is
    // never destroyed - it is stashed against the kit sprite and restored.
    public static class VanillaSkin
    {
        /// <summary>
        /// Each Kind picks the kit sprite, draw type and tint in Apply. Highlight and Row come only
        /// from Contextual, and Plate only from a Panel inside the build menu. Selection has no
        /// case of its own and falls to the default branch.
        /// </summary>
        private enum Kind { Panel, Wood, FrameThin, Button, Tab, Divider, HalfLeft, HalfRight, Knot, Input, Slot, Selection, Sunken, Key, Highlight, Row, Plate }

        /// <summary>
        /// Lookups use the exact, case-sensitive sprite name. IsWood and AddOverlay's border test
        /// read this map as well as Skin.
        /// </summary>
        private static readonly Dictionary<string, Kind> Map = new Dictionary<string, Kind>
        {
            { "woodpanel_playerinventory", Kind.Panel },
            { "woodpanel_container", Kind.Panel },
            { "woodpanel_crafting_240", Kind.Panel },
            { "woodpanel_info_180", Kind.Panel },
            { "woodpanel_512x512", Kind.Panel },
            { "woodpanel_trophys", Kind.Panel },
            { "woodpanel_large", Kind.Panel },
            { "woodpanel_password", Kind.Panel },
            { "woodpanel_texts", Kind.Panel },
            { "woodpanel_flik", Kind.Panel },
            { "woodpanel_flik_repair", Kind.Panel },
            { "woodpanel_settings", Kind.Panel },
            { "panel_bkg_128", Kind.Panel },
            { "crafting_panel_bkg", Kind.Panel },
            { "panel_interior_bkg_128", Kind.Sunken },
            // Used as wide bars and as small inset boxes alike.
            { "woodpanel_400_tileable", Kind.Wood },
            { "panel_bkg_128_transparent", Kind.FrameThin },
            { "button", Kind.Button },
            { "button_small", Kind.Button },
            { "button_tab", Kind.Tab },
            { "button_tab_selected", Kind.Tab },
            { "BraidLineHorisontalMedium", Kind.Divider },
            { "panel_separator", Kind.Divider },
            { "BraidLineHorisontalMediumHalfL", Kind.HalfLeft },
            { "BraidLineHorisontalMediumHalfR", Kind.HalfRight },
            { "BraidKnotMedium", Kind.Knot },
            { "InputFieldBackground", Kind.Input },
            { "text_field", Kind.Input },
            { "item_background", Kind.Slot },
            { "selection_frame", Kind.Selection },
            { "sunken", Kind.Sunken },
            { "key_base", Kind.Key }
        };

        /// <summary>
        /// Snapshot of an image's fields taken when the first kit copy for a key is made;
        /// RestoreAll writes it back. ColorChanged is set only when Apply applied a tint, so colour
        /// is restored only where it was overwritten. A null Material means the image used its
        /// default material.
        /// </summary>
        private sealed class Original
        {
            public Sprite Sprite;
            public Image.Type Type;
            public float Ppu;
            public bool PreserveAspect;
            public Color Color;
            public bool ColorChanged;
            public Material Material;
        }

        /// <summary>
        /// Scrollbar images get the shared Rounded sprite rather than a per-key copy, so they
        /// cannot be found through ByKit and are recorded per Image instead.
        /// </summary>
        private sealed class Tint
        {
            public Sprite Sprite;
            public Image.Type Type;
            public Color Color;
        }

        /// <summary>
        /// Maps each kit copy back to the vanilla state it replaced. Skin also uses it as its
        /// "already skinned" test, and RestoreAll uses it to find images to undo. Entries are never
        /// removed, so turning the option back on reuses the same copies.
        /// </summary>
        private static readonly Dictionary<Sprite, Original> ByKit = new Dictionary<Sprite, Original>();
        /// <summary>
        /// Cache from Apply's composite key to its kit copy, so images with identical settings
        /// share one copy and one Original.
        /// </summary>
        private static readonly Dictionary<string, Sprite> KitByKey = new Dictionary<string, Sprite>();

        // Prefab elements - recipe and element prefabs among them - are
        // skinned so their clones come out restyled, but get no overlays.
        private static readonly HashSet<Transform> PrefabRoots = new HashSet<Transform>();
        /// <summary>
        /// Original state of each scrollbar image tinted by TintImage, keyed by the Image itself.
        /// </summary>
        private static readonly Dictionary<Image, Tint> Tinted = new Dictionary<Image, Tint>();
        /// <summary>
        /// Reusable buffer for SkinScrollbars; it is cleared after each pass.
        /// </summary>
        private static readonly List<Scrollbar> Bars = new List<Scrollbar>();

        /// <summary>
        /// The build menu is cached once found; while it is missing, _nextBuildSearch limits the
        /// scene search to once every 5 seconds.
        /// </summary>
        private static BuildUi _buildUi;
        private static float _nextBuildSearch;

        /// <summary>
        /// Resolved by reflection because the field is private; if it cannot be found the value is
        /// null and ContainerGrid returns null.
        /// </summary>
        private static readonly FieldInfo ContainerGridField =
            AccessTools.Field(typeof(InventoryGui), "m_containerGrid");

        /// <summary>
        /// AddOverlay, AddRim and AddTopFrame all use this child name, so an image gets at most one
        /// of them, and RestoreAll finds and destroys it by this name.
        /// </summary>
        private const string OverlayName = "ValheimMMO_Skin";
        private const string PlateName = "ValheimMMO_HintPlate";
        /// <summary>
        /// Vertical gap in pixels between stacked hint entries.
        /// </summary>
        private const float HintGap = 2f;
        /// <summary>
        /// Set on every Tick pass while the option is on. It makes RestoreAll run only once after
        /// the option turns off, and it gates StackHints.
        /// </summary>
        private static bool _applied;
        /// <summary>
        /// Unscaled time before which Tick does nothing.
        /// </summary>
        private static float _next;

        // Build-menu images with generic sprite names are classified by
        // where they sit: tag rows, piece buttons or plain backgrounds.
        private static bool Contextual(Image img, out Kind kind)
        {
            // The caller skips the image whenever this returns false, so this default only matters
            // on the true paths that assign it.
            kind = Kind.Panel;
            // Skin has already rejected images with a null sprite before calling this.
            string vanillaName = img.sprite.name;
            if (vanillaName != "Background" && vanillaName != "UISprite") return false;
            var build = BuildMenu();
            if (build == null || !img.transform.IsChildOf(build.transform)) return false;
            // Scrollbars are skinned separately.
            if (img.GetComponentInParent<Scrollbar>() != null) return false;
            // Decision table: Background in a tag row gives Highlight; Background on a piece
            // button gives Slot; any other Background gives Sunken; UISprite in a tag row gives
            // Row; UISprite anywhere else is not handled.
            bool row = img.GetComponentInParent<BuildUiTagButton>() != null;
            if (vanillaName == "Background" && row) kind = Kind.Highlight;
            else if (vanillaName == "Background" && img.GetComponent<BuildUiPieceButton>() != null) kind = Kind.Slot;
            else if (vanillaName == "Background") kind = Kind.Sunken;
            else if (row) kind = Kind.Row;
            else return false;
            return true;
        }

        /// <summary>
        /// Unity's null check also treats a destroyed object as null, so a menu that has been torn
        /// down triggers a fresh search. The search includes inactive objects and takes the first
        /// result.
        /// </summary>
        private static BuildUi BuildMenu()
        {
            if (_buildUi == null && Time.unscaledTime >= _nextBuildSearch)
            {
                _nextBuildSearch = Time.unscaledTime + 5f;
                var all = UnityEngine.Object.FindObjectsOfType<BuildUi>(true);
                _buildUi = all.Length > 0 ? all[0] : null;
            }
            return _buildUi;
        }

        /// <summary>
        /// Returns null when the reflected field is missing or holds something other than an
        /// InventoryGrid.
        /// </summary>
        private static InventoryGrid ContainerGrid(InventoryGui inv)
        {
            if (ContainerGridField == null) return null;
            return ContainerGridField.GetValue(inv) as InventoryGrid;
        }

        /// <summary>
        /// Runs every 0.25 s while restyling with the inventory open, otherwise every 0.5 s; for
        /// example, a pass at 10.0 s with the inventory open allows the next at 10.25 s. Roots are
        /// recollected on every pass because singletons can change. Skin skips images whose sprite
        /// is already a kit copy, so repeat passes only touch images whose sprite vanilla has
        /// rewritten.
        /// </summary>
        public static void Tick()
        {
            if (Time.unscaledTime < _next) return;
            bool wanted = UiConfig.RestyleValheimUi;
            _next = Time.unscaledTime + (wanted && InventoryGui.IsVisible() ? 0.25f : 0.5f);
            if (!wanted)
            {
                // After RestoreAll clears _applied, later passes with the option off return here
                // without work.
                if (_applied) RestoreAll();
                return;
            }
            _applied = true;
            CollectRoots();
            foreach (var root in Roots) Skin(root);
            SkinScrollbars();
            BackHints();
        }

        // Every key hint row gets a plate behind it, and so does the build
        // selection bar together with its requirement row; the bar's own
        // vanilla backdrop is hidden.
        private static void BackHints()
        {
            // AddPlate ignores null rows and rows that already hold a plate, so calling this on
            // every tick adds each plate only once.
            var kh = KeyHints.instance;
            if (kh != null)
            {
                foreach (var row in new[] { kh.m_buildHints, kh.m_combatHints, kh.m_fishingHints, kh.m_inventoryHints, kh.m_inventoryWithContainerHints })
                    AddPlate(row);
            }

            var hud = Hud.instance;
            // The plate goes on the parent of the selection element, not on the selection element
            // itself.
            var bar = hud != null && hud.m_buildSelection != null ? hud.m_buildSelection.transform.parent : null;
            if (bar == null) return;
            // The requirement row sits in its own content group, so it is
            // handed to the plate as an extra row to fit around.
            var reqRow = hud.m_requirementItems.Length > 0 && hud.m_requirementItems[0] != null ? hud.m_requirementItems[0].transform.parent : null;
            AddPlate(bar.gameObject, reqRow);
            // The enabled check keeps Bkg2 from being added to Hidden twice; RestoreAll re-enables
            // everything in Hidden.
            var bkg2 = bar.parent != null ? bar.parent.Find("Bkg2")?.GetComponent<Image>() : null;
            if (bkg2 != null && bkg2.enabled)
            {
                bkg2.enabled = false;
                Hidden.Add(bkg2);
            }
        }

        /// <summary>
        /// The plate is made the first child so it draws behind the row's content. ignoreLayout
        /// stops the row's layout group from moving or sizing it; FitHintPlates sets its position
        /// and size later.
        /// </summary>
        private static void AddPlate(GameObject row, Transform extra = null)
        {
            if (row == null || row.transform.Find(PlateName) != null) return;
            var plate = UiKit.Rect(PlateName, row.transform, new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            plate.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            plate.SetAsFirstSibling();
            // raycastTarget is off so the plate never takes clicks meant for what it sits behind.
            UiKit.Img(plate, KitSprites.Rounded, new Color(Theme.Ink.r, Theme.Ink.g, Theme.Ink.b, 0.9f), true).raycastTarget = false;
            // A faint gold outline around the plate.
            UiKit.Img(UiKit.Stretch("Rim", plate, 0), KitSprites.Outline, WithAlpha(Theme.Gold, 0.3f), true).raycastTarget = false;
            Plates.Add(plate.gameObject);
            // PlateExtra is how FitHintPlates learns of a second row to include in the bounds.
            if (extra != null) PlateExtra[plate.gameObject] = extra;
        }

        /// <summary>
        /// Hint entries are drawn at 80% scale, with 14 px between the stack and the corner.
        /// </summary>
        private const float HintScale = 0.8f, HintInset = 14f;
        /// <summary>
        /// Layout groups that StackHints disabled, together with their original pivots, so
        /// RestoreAll can re-enable them and reset scale and pivot.
        /// </summary>
        private static readonly HashSet<HorizontalLayoutGroup> Unstacked = new HashSet<HorizontalLayoutGroup>();
        private static readonly Dictionary<HorizontalLayoutGroup, Vector2> UnstackedPivots = new Dictionary<HorizontalLayoutGroup, Vector2>();

        // Every hint row is scaled down and its entries stacked upward from
        // the bottom-right corner, each sized to its own preferred size.
        private static void StackHints()
        {
            var kh = KeyHints.instance;
            if (kh != null)
            {
                foreach (var row in new[] { kh.m_buildHints, kh.m_combatHints, kh.m_fishingHints, kh.m_inventoryHints, kh.m_inventoryWithContainerHints })
                {
                    // Inactive rows are left alone; they are stacked the next time they are active
                    // when this runs.
                    if (row == null || !row.activeInHierarchy) continue;
                    foreach (Transform entry in row.transform)
                    {
                        var group = entry.GetComponent<HorizontalLayoutGroup>();
                        if (group == null || !entry.gameObject.activeInHierarchy) continue;
                        // The group is disabled so it stops positioning its children, which lets
                        // the manual layout below stick. It is recorded only when found enabled.
                        if (group.enabled) { group.enabled = false; Unstacked.Add(group); UnstackedPivots[group] = ((RectTransform)entry).pivot; }
                        entry.localScale = new Vector3(HintScale, HintScale, 1f);
                        var groupRt = (RectTransform)entry;
                        // A bottom-right pivot makes the 0.8 scale shrink the entry toward the
                        // screen corner.
                        groupRt.pivot = new Vector2(1f, 0f);
                        float y = 0f;
                        // Children are walked last to first, so the last child sits lowest.
                        // Example: last pair prefers height 20, which is raised to 28 and placed
                        // at y 14; y becomes 30. The next pair, at height 32, is placed at y 44.
                        for (int i = entry.childCount - 1; i >= 0; i--)
                        {
                            var pair = entry.GetChild(i) as RectTransform;
                            // Checks activeSelf rather than activeInHierarchy, because the entry
                            // itself is already known to be active.
                            if (pair == null || !pair.gameObject.activeSelf) continue;
                            FitLabels(pair);
                            float w = LayoutUtility.GetPreferredWidth(pair);
                            float h = Mathf.Max(LayoutUtility.GetPreferredHeight(pair), 28f);
                            // With anchors and pivot both at the bottom-right, anchoredPosition is
                            // an offset from that corner, so the x of -14 moves the pair inward.
                            pair.anchorMin = pair.anchorMax = new Vector2(1f, 0f);
                            pair.pivot = new Vector2(1f, 0f);
                            pair.sizeDelta = new Vector2(w, h);
                            pair.anchoredPosition = new Vector2(-HintInset, y + HintInset);
                            y += h + HintGap;
                        }
                    }
                }
            }
        }

        // Widens any label narrower than its text, then rebuilds the pair.
        private static void FitLabels(RectTransform pair)
        {
            // Measures each label's single-line width with an effectively unlimited width, rounded
            // up. A 1 px tolerance avoids resizing over sub-pixel differences. Example: text
            // preferring 57.3 gives 58; a 57-wide label is kept, while a 50-wide one is widened to
            // 58.
            bool changed = false;
            for (int j = 0; j < pair.childCount; j++)
            {
                var tmp = pair.GetChild(j).GetComponent<TMP_Text>();
                if (tmp == null || !tmp.gameObject.activeSelf || string.IsNullOrEmpty(tmp.text)) continue;
                float pref = Mathf.Ceil(tmp.GetPreferredValues(tmp.text, 9999f, 0f).x);
                if (tmp.rectTransform.rect.width >= pref - 1f) continue;
                tmp.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, pref);
                changed = true;
            }
            // Rebuilds the layout under the pair before StackHints reads its preferred width.
            if (changed) LayoutRebuilder.ForceRebuildLayoutImmediate(pair);
        }

        // Fits each plate over the visible graphics of its row only, so the
        // plate tracks what is shown and hides when nothing is.
        public static void FitHintPlates()
        {
            // Stacking runs first so the plate bounds use the stacked positions. The loop runs
            // backwards so destroyed plates can be removed in place.
            if (_applied) StackHints();
            for (int i = Plates.Count - 1; i >= 0; i--)
            {
                var plate = Plates[i];
                if (plate == null) { Plates.RemoveAt(i); continue; }
                var plateRt = (RectTransform)plate.transform;
                var row = plateRt.parent as RectTransform;
                // A plate on an inactive row keeps its last size and state.
                if (row == null || !row.gameObject.activeInHierarchy) continue;
                bool any = false;
                var min = new Vector2(float.MaxValue, float.MaxValue);
                var max = new Vector2(float.MinValue, float.MinValue);
                // Fit covers the extra row too, so the plate follows the whole
                // group as one panel rather than just the action-bar half.
                PlateExtra.TryGetValue(plate, out var extra);
                // Indices past the row's own children map into the extra row. Example: with 3 row
                // children and 2 extra children, j = 3 reads extra child 0. An inactive or missing
                // extra row adds nothing.
                int extraCount = extra != null && extra.gameObject.activeInHierarchy ? extra.childCount : 0;
                for (int j = 0; j < row.childCount + extraCount; j++)
                {
                    var child = j < row.childCount ? row.GetChild(j) : extra.GetChild(j - row.childCount);
                    if (child == plate.transform || !child.gameObject.activeInHierarchy) continue;
                    // Only active graphics are collected. The plate's own subtree is skipped
                    // above, so its images never enlarge it.
                    child.GetComponentsInChildren(false, Graphics);
                    foreach (var g in Graphics)
                    {
                        // Skips graphics at or below 1% alpha and rects under 1 px wide.
                        if (g.color.a <= 0.01f || g.rectTransform.rect.width < 1f) continue;
                        // Empty texts still have a size and would widen the plate.
                        if (g is TMP_Text t && string.IsNullOrWhiteSpace(t.text)) continue;
                        g.rectTransform.GetWorldCorners(Corners);
                        foreach (var c in Corners)
                        {
                            // Corners are converted into the row's local space, so children of the
                            // extra row are measured in the same frame even though they sit
                            // elsewhere in the hierarchy.
                            var lp = (Vector2)row.InverseTransformPoint(c);
                            min = Vector2.Min(min, lp);
                            max = Vector2.Max(max, lp);
                        }
                        any = true;
                    }
                    Graphics.Clear();
                }
                // With nothing visible the plate is hidden; SetActive is called only when the
                // state actually changes.
                if (plate.activeSelf != any) plate.SetActive(any);
                if (!any) continue;
                // Subtracting the row's rect centre turns the bounds into an offset from the
                // centre. The extra 28 × 12 adds padding. Example: min (-100, -10), max (60, 20)
                // and centre (0, 0) give position (-20, 5) and size (188, 42).
                plateRt.anchoredPosition = (min + max) / 2f - row.rect.center;
                plateRt.sizeDelta = (max - min) + new Vector2(28f, 12f);
            }
        }

        // The build menu's scrollbars are tinted here: a dark track and an
        // iron handle.
        private static void SkinScrollbars()
        {
            // Inactive scrollbars are included. TintImage skips images it has already recorded, so
            // repeat passes never overwrite the stored originals.
            var build = BuildMenu();
            if (build == null) return;
            build.GetComponentsInChildren(true, Bars);
            foreach (var bar in Bars)
            {
                // The track becomes black at 35% alpha and the handle takes the theme's light iron
                // colour.
                TintImage(bar.GetComponent<Image>(), new Color(0f, 0f, 0f, 0.35f));
                if (bar.handleRect != null)
                    TintImage(bar.handleRect.GetComponent<Image>(), Theme.IronLight);
            }
            Bars.Clear();
        }

        /// <summary>
        /// Records sprite, type and colour first, then switches to the shared Rounded sprite drawn
        /// sliced. RestoreAll writes these three fields back.
        /// </summary>
        private static void TintImage(Image img, Color color)
        {
            if (img == null || Tinted.ContainsKey(img)) return;
            Tinted[img] = new Tint { Sprite = img.sprite, Type = img.type, Color = img.color };
            img.sprite = KitSprites.Rounded;
            img.type = Image.Type.Sliced;
            img.color = color;
            UiKit.FixDensity(img);
        }

        /// <summary>
        /// Reusable buffers. Images serves both Skin and RestoreAll, Corners is filled by
        /// GetWorldCorners, and Graphics is refilled for each child in FitHintPlates.
        /// </summary>
        private static readonly List<Image> Images = new List<Image>();
        private static readonly List<Transform> Roots = new List<Transform>();
        /// <summary>
        /// Plates lists every plate created; Hidden lists vanilla images disabled here so they can
        /// be re-enabled.
        /// </summary>
        private static readonly List<GameObject> Plates = new List<GameObject>();
        private static readonly List<Image> Hidden = new List<Image>();
        private static readonly Dictionary<GameObject, Transform> PlateExtra = new Dictionary<GameObject, Transform>();
        private static readonly Vector3[] Corners = new Vector3[4];
        private static readonly List<Graphic> Graphics = new List<Graphic>();

        /// <summary>
        /// Both lists are rebuilt on every call, which also lets RestoreAll reach the same roots.
        /// </summary>
        private static void CollectRoots()
        {
            Roots.Clear();
            PrefabRoots.Clear();
            var inv = InventoryGui.instance;
            if (inv != null)
            {
                // The whole tree: tabs, pages, elements and every border strip.
                Roots.Add(inv.transform);
                // The game instantiates rows from these at runtime, so the
                // prefabs themselves are skinned and the clones inherit it.
                AddPrefab(inv.m_recipeElementPrefab);
                // Clones made from a skinned prefab already carry a kit sprite, so Skin skips them
                // under the inventory root; they keep the restyle but never gain overlays.
                AddPrefab(inv.m_trophieElementPrefab);
                AddPrefab(inv.m_achievementsElementPrefab);
                if (inv.m_playerGrid != null) AddPrefab(inv.m_playerGrid.m_elementPrefab);
                var cg = ContainerGrid(inv);
                if (cg != null) AddPrefab(cg.m_elementPrefab);
                if (inv.m_skillsDialog != null) AddPrefab(inv.m_skillsDialog.m_elementPrefab);
                if (inv.m_textsDialog != null) AddPrefab(inv.m_textsDialog.m_elementPrefab);
            }
            if (Hud.instance != null) Roots.Add(Hud.instance.transform);
            if (KeyHints.instance != null) Roots.Add(KeyHints.instance.transform);
            // The build menu is only listed when it is not already under Hud.
            var build = BuildMenu();
            // This keeps the build menu from being walked twice when it lives under Hud.
            if (build != null && (Hud.instance == null || !build.transform.IsChildOf(Hud.instance.transform)))
                Roots.Add(build.transform);
            if (Minimap.instance != null) Roots.Add(Minimap.instance.transform);
            if (Menu.instance != null) Roots.Add(Menu.instance.transform);
            if (StoreGui.instance != null) Roots.Add(StoreGui.instance.transform);
            if (TextInput.instance != null) Roots.Add(TextInput.instance.transform);
        }

        /// <summary>
        /// Marking the prefab in PrefabRoots makes Skin pass prefab = true, which suppresses
        /// overlays, rims and frames while still swapping the sprite.
        /// </summary>
        private static void AddPrefab(GameObject prefab)
        {
            if (prefab == null) return;
            Roots.Add(prefab.transform);
            PrefabRoots.Add(prefab.transform);
        }

        private static void Skin(Transform root)
        {
            bool prefab = PrefabRoots.Contains(root);
            // Inactive children are included, so hidden pages are restyled before they are shown.
            root.GetComponentsInChildren(true, Images);
            foreach (var img in Images)
            {
                var sprite = img.sprite;
                // A sprite found in ByKit is already a kit copy, which makes repeat passes cheap.
                if (sprite == null || ByKit.ContainsKey(sprite)) continue;
                Kind kind;
                // The name map is tried first; only unmapped images fall back to position-based
                // classification.
                if (!Map.TryGetValue(sprite.name, out kind) && !Contextual(img, out kind)) continue;
                // Panels inside the build menu keep a plain plate.
                if (kind == Kind.Panel && InBuildMenu(img)) kind = Kind.Plate;
                // A Mask clips its children to this graphic, so swapping its sprite would change
                // what those children show.
                if (sprite.name.Contains("mask") || img.GetComponent<Mask>() != null) continue;
                // Tiny rects are skipped, except dividers, which are thin by
                // nature but only handled when drawn Simple.
                var r = img.rectTransform.rect;
                // Example: a Wood bar of 200 × 8 is skipped, while a Simple divider of 300 × 3 is
                // kept.
                if (kind != Kind.Divider && (r.width < 12f || r.height < 12f)) continue;
                if (kind == Kind.Divider && img.type != Image.Type.Simple) continue;
                Apply(img, kind, r, prefab);
            }
            Images.Clear();
        }

        private static void Apply(Image img, Kind kind, Rect r, bool prefab)
        {
            var vanilla = img.sprite;
            // The shorter side decides: 400 × 200 counts as big and gets the full Frame, while 400
            // × 150 gets FrameThin.
            bool big = Mathf.Min(r.width, r.height) >= 180f;
            // A border strip next to wood gets only a frame; the wood beside
            // it carries the body.
            bool nested = IsBorder(img.transform) && HasWoodBeside(img.transform);
            // Defaults: sliced drawing, the current colour kept (null tint), and no overlay.
            Sprite sprite;
            Image.Type type = Image.Type.Sliced;
            Color? tint = null;
            bool order = false;
            switch (kind)
            {
                case Kind.Panel:
                    // Nested borders get the frame alone; other panels get the
                    // tiled wood body with an overlay frame on top.
                    if (nested)
                        sprite = big ? KitSprites.Frame : KitSprites.FrameThin;
                    else
                    {
                        sprite = KitSprites.Wood; type = Image.Type.Tiled; order = true;
                    }
                    tint = Color.white; break;
                case Kind.Wood:
                    sprite = KitSprites.Wood; type = Image.Type.Tiled; tint = Color.white; break;
                case Kind.FrameThin:
                    sprite = KitSprites.FrameThin; tint = Color.white; break;
                case Kind.Button:
                    // Baked gold rim rather than a script outline.
                    sprite = KitSprites.ButtonBaked; break;
                case Kind.Tab:
                    sprite = KitSprites.ButtonBaked; break;
                case Kind.Divider:
                    // Dividers at least 10 px tall get the divider art, thinner ones the glow
                    // line. Both keep the vanilla alpha under a gold colour.
                    sprite = r.height >= 10f ? KitSprites.Divider : KitSprites.GlowLine;
                    type = Image.Type.Simple;
                    tint = new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, img.color.a); break;
                case Kind.HalfLeft:
                    sprite = KitSprites.LineFadeLeft; type = Image.Type.Simple;
                    tint = new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, img.color.a); break;
                case Kind.HalfRight:
                    sprite = KitSprites.LineFadeTall; type = Image.Type.Simple;
                    tint = new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, img.color.a); break;
                case Kind.Knot:
                    sprite = KitSprites.Diamond; type = Image.Type.Simple; break;
                case Kind.Input:
                    sprite = KitSprites.Inset;
                    // Text fields are made a little more opaque than vanilla's.
                    tint = new Color(1f, 1f, 1f, Mathf.Clamp(img.color.a * 1.6f, 0.35f, 1f)); break;
                case Kind.Slot:
                    // Large slots take the engraved inset at a limited alpha;
                    // ordinary cells take the tintable slot.
                    if (Mathf.Min(r.width, r.height) >= 100f)
                    {
                        sprite = KitSprites.Inset;
                        // Example: alpha 0.5 becomes 0.6; 0.2 becomes 0.24, clamped up to 0.4.
                        tint = new Color(1f, 1f, 1f, Mathf.Clamp(img.color.a * 1.2f, 0.4f, 0.7f));
                    }
                    else
                        sprite = KitSprites.SlotTintable;
                    break;
                case Kind.Sunken:
                    sprite = KitSprites.Inset;
                    tint = new Color(1f, 1f, 1f, 0.55f); break;
                case Kind.Key: sprite = KitSprites.ButtonBaked; tint = Color.white; break;
                case Kind.Highlight:
                    sprite = KitSprites.Rounded; tint = new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.38f); break;
                case Kind.Row:
                    sprite = KitSprites.Rounded; tint = new Color(0f, 0f, 0f, 0.28f); break;
                case Kind.Plate:
                    sprite = KitSprites.Rounded; tint = new Color(Theme.Ink.r, Theme.Ink.g, Theme.Ink.b, 0.86f); break;
                // Selection is the only Kind that reaches this branch.
                default:
                    sprite = KitSprites.Selection; break;
            }
            // A custom material is stashed and dropped while the kit sprite
            // is in place.
            var material = img.material != img.defaultMaterial ? img.material : null;
            // The key joins vanilla sprite, target sprite, new and current type, density
            // multiplier, aspect flag, material (0 when none) and, for tinted kinds, the current
            // colour. Any difference yields its own copy and Original, so each image is restored
            // to its own values. Untinted images of different colours share a copy because their
            // colour is left unchanged.
            var key = vanilla.GetInstanceID() + "|" + sprite.GetInstanceID() + "|" + type + "|" + img.type + "|" + img.pixelsPerUnitMultiplier + "|" + img.preserveAspect + "|" + (material != null ? material.GetInstanceID() : 0) + (tint.HasValue ? "|" + ColorUtility.ToHtmlStringRGBA(img.color) : "");
            Sprite kit;
            // A cached copy that has since been destroyed compares equal to null and is rebuilt.
            if (!KitByKey.TryGetValue(key, out kit) || kit == null)
            {
                // The copy's name is not a key in Map, so even apart from ByKit it would not be
                // reclassified.
                kit = KitSprites.Copy(sprite, "ValheimMMO_" + vanilla.name);
                KitByKey[key] = kit;
                // The Original is filled from the image as it is now, before any of the changes
                // below.
                ByKit[kit] = new Original
                {
                    Sprite = vanilla, Type = img.type, Ppu = img.pixelsPerUnitMultiplier,
                    PreserveAspect = img.preserveAspect, Color = img.color, ColorChanged = tint.HasValue,
                    Material = material
                };
            }
            img.sprite = kit;
            img.type = type;
            // One knot at its drawn size rather than stretched to the field.
            if (kind == Kind.Knot) img.preserveAspect = true;
            if (tint.HasValue) img.color = tint.Value;
            // Setting the material to null returns the image to its default material; the custom
            // one is kept in Original.
            if (material != null) img.material = null;
            UiKit.FixDensity(img);
            // Overlays, rims and frames are added only to live images. Button states are skinned
            // for prefabs as well.
            if (order && !prefab) AddOverlay(img, big);
            if (kind == Kind.Plate && !prefab) AddRim(img);
            // Only very large text boxes get a frame of their own.
            if (kind == Kind.Input && Mathf.Min(r.width, r.height) >= 500f && !prefab) AddTopFrame(img);
            if (kind == Kind.Button || kind == Kind.Tab) SkinStates(img, vanilla.name, kind == Kind.Tab);
        }

        private static Color WithAlpha(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        private static bool IsBorder(Transform t)
        {
            // The match is case-insensitive and on the prefix only, so "Border_left" and
            // "borderTop" both count.
            return t.name.StartsWith("border", System.StringComparison.OrdinalIgnoreCase);
        }

        // Wood is any image whose vanilla sprite maps to Wood or Panel,
        // whether it is still vanilla or already skinned.
        private static bool IsWood(Image i)
        {
            // A skinned sprite is resolved back to its vanilla sprite, so the answer is the same
            // before and after skinning, whatever order images are skinned in.
            if (i == null || i.sprite == null) return false;
            Original orig;
            var sprite = ByKit.TryGetValue(i.sprite, out orig) ? orig.Sprite : i.sprite;
            Kind k;
            return sprite != null && Map.TryGetValue(sprite.name, out k) && (k == Kind.Wood || k == Kind.Panel);
        }

        /// <summary>
        /// Example: a "border" strip whose parent holds a woodpanel image counts as nested. So does
        /// one beside a sibling whose sprite maps to Wood. A sibling that is itself a border never
        /// counts.
        /// </summary>
        private static bool HasWoodBeside(Transform t)
        {
            // Deliberately one level up only: the parent and its direct
            // children, borders excluded.
            var parent = t.parent;
            if (parent == null) return false;
            if (IsWood(parent.GetComponent<Image>())) return true;
            for (int i = 0; i < parent.childCount; i++)
            {
                var sib = parent.GetChild(i);
                if (sib == t || IsBorder(sib)) continue;
                if (IsWood(sib.GetComponent<Image>())) return true;
            }
            return false;
        }

        // Panels gain a vignette and a copy of the kit's painted frame as
        // an overlay child.
        private static void AddOverlay(Image img, bool big)
        {
            // Returns early if any overlay child already exists. Only siblings after this image
            // are checked, because those draw on top of it.
            var t = img.transform;
            if (t.Find(OverlayName) != null) return;
            // A mapped or skinned border strip drawn after the panel already
            // supplies the frame, so only the vignette is added then.
            bool frameExists = false;
            if (t.parent != null)
            {
                for (int i = t.GetSiblingIndex() + 1; i < t.parent.childCount; i++)
                {
                    var sib = t.parent.GetChild(i);
                    var si = sib.GetComponent<Image>();
                    if (si != null && si.sprite != null
                        && sib.name.StartsWith("border", StringComparison.OrdinalIgnoreCase)
                        && (Map.ContainsKey(si.sprite.name) || ByKit.ContainsKey(si.sprite)))
                    { frameExists = true; break; }
                }
            }
            // As the first child, the overlay draws right after the panel and beneath the panel's
            // other children.
            var rt = UiKit.Stretch(OverlayName, t, 0);
            rt.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            rt.SetAsFirstSibling();
            UiKit.Img(UiKit.Stretch("Vignette", rt, 2), KitSprites.Vignette, new Color(1f, 1f, 1f, 0.75f), false);
            if (!frameExists) UiKit.Img(UiKit.Stretch("Frame", rt, 0), big ? KitSprites.Frame : KitSprites.FrameThin, Color.white, true);
        }

        // A soft gold outline around each opaque plate, so it reads as a
        // framed card.
        private static void AddRim(Image img)
        {
            // Skipped if an overlay child already exists. The rim is the first child, so it draws
            // before the plate's other content and does not take clicks.
            var t = img.transform;
            if (t.Find(OverlayName) != null) return;
            var rt = UiKit.Stretch(OverlayName, t, 0);
            rt.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            rt.SetAsFirstSibling();
            UiKit.Img(rt, KitSprites.Outline, WithAlpha(Theme.Gold, 0.45f), true).raycastTarget = false;
        }

        private static bool InBuildMenu(Image img)
        {
            var build = BuildMenu();
            return build != null && img.transform.IsChildOf(build.transform);
        }

        /// <summary>
        /// Returns the child named "bar" only while the build menu is active in the hierarchy;
        /// otherwise it returns null.
        /// </summary>
        public static Transform BuildMenuWindow()
        {
            var build = BuildMenu();
            if (build == null || !build.gameObject.activeInHierarchy) return null;
            return build.transform.Find("bar");
        }

        // The frame is a child drawn on top, reaching slightly past the
        // field's edges.
        private static void AddTopFrame(Image img)
        {
            // As the last sibling the frame draws over the field's content, and it does not take
            // clicks.
            var t = img.transform;
            if (t.Find(OverlayName) != null) return;
            var rt = UiKit.Stretch(OverlayName, t, -4);
            rt.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            rt.SetAsLastSibling();
            UiKit.Img(rt, KitSprites.Frame, Color.white, true).raycastTarget = false;
        }

        // Sprite-swap buttons would otherwise swap back to the vanilla wood
        // art on hover and press, so their states point at the kit's baked
        // sprites. The vanilla state is kept per sprite name for restoring.
        private static readonly Dictionary<string, SpriteState> OriginalStates = new Dictionary<string, SpriteState>();
        /// <summary>
        /// Records the kit sprites placed into button states, so RestoreAll can tell a state set
        /// here from one vanilla has reset.
        /// </summary>
        private static readonly HashSet<Sprite> OurStateSprites = new HashSet<Sprite>();

        /// <summary>
        /// Only acts when the Selectable draws through this exact image with sprite-swap
        /// transitions. The first state seen for a vanilla name is kept, and every button with that
        /// name is later restored to it. The selected state uses the kit copy now on the image, so
        /// selecting shows the same art.
        /// </summary>
        private static void SkinStates(Image img, string vanillaName, bool tab)
        {
            var sel = img.GetComponent<Selectable>();
            if (sel == null || sel.targetGraphic != img || sel.transition != Selectable.Transition.SpriteSwap) return;
            if (!OriginalStates.ContainsKey(vanillaName)) OriginalStates[vanillaName] = sel.spriteState;
            var disabled = tab ? KitSprites.ButtonBakedTab : KitSprites.ButtonBakedDisabled;
            OurStateSprites.Add(KitSprites.ButtonBakedHover);
            OurStateSprites.Add(KitSprites.ButtonBakedPressed);
            OurStateSprites.Add(disabled);
            sel.spriteState = new SpriteState
            {
                highlightedSprite = KitSprites.ButtonBakedHover,
                pressedSprite = KitSprites.ButtonBakedPressed,
                selectedSprite = img.sprite,
                disabledSprite = disabled
            };
        }

        /// <summary>
        /// _applied is cleared first, which stops FitHintPlates from restacking. Tints, plates,
        /// hidden images and hint groups are undone next. Then every image under the roots whose
        /// sprite is still a kit copy gets its Original back. Images whose sprite vanilla has
        /// replaced since are not found in ByKit and are left as they are.
        /// </summary>
        private static void RestoreAll()
        {
            _applied = false;
            foreach (var kv in Tinted)
            {
                if (kv.Key == null) continue;
                kv.Key.sprite = kv.Value.Sprite;
                kv.Key.type = kv.Value.Type;
                kv.Key.color = kv.Value.Color;
            }
            Tinted.Clear();
            // Destroy takes effect at the end of the frame; the list itself is cleared below.
            foreach (var plate in Plates) if (plate != null) UnityEngine.Object.Destroy(plate);
            PlateExtra.Clear();
            foreach (var img in Hidden) if (img != null) img.enabled = true;
            Hidden.Clear();
            foreach (var g in Unstacked)
            {
                if (g == null) continue;
                g.enabled = true;
                // Scale is reset to one; the pivot is restored only if one was recorded.
                g.transform.localScale = Vector3.one;
                if (UnstackedPivots.TryGetValue(g, out var pivot)) ((RectTransform)g.transform).pivot = pivot;
            }
            Unstacked.Clear();
            UnstackedPivots.Clear();
            Plates.Clear();
            CollectRoots();
            foreach (var root in Roots)
            {
                root.GetComponentsInChildren(true, Images);
                foreach (var img in Images)
                {
                    Original orig;
                    if (img == null || img.sprite == null || !ByKit.TryGetValue(img.sprite, out orig)) continue;
                    var vanillaName = orig.Sprite != null ? orig.Sprite.name : null;
                    var sel = img.GetComponent<Selectable>();
                    SpriteState vanillaState;
                    // The button state is restored only when its highlighted sprite is one placed
                    // here and a vanilla state was saved for that sprite name.
                    if (sel != null && sel.transition == Selectable.Transition.SpriteSwap
                        && OurStateSprites.Contains(sel.spriteState.highlightedSprite)
                        && vanillaName != null && OriginalStates.TryGetValue(vanillaName, out vanillaState))
                        sel.spriteState = vanillaState;
                    img.sprite = orig.Sprite;
                    img.type = orig.Type;
                    img.pixelsPerUnitMultiplier = orig.Ppu;
                    img.preserveAspect = orig.PreserveAspect;
                    // Colour is written back only when Apply tinted the image, so colours set
                    // elsewhere since then survive.
                    if (orig.ColorChanged) img.color = orig.Color;
                    if (orig.Material != null) img.material = orig.Material;
                    var overlay = img.transform.Find(OverlayName);
                    // This removes whichever of the overlay, rim or top frame the image carried.
                    if (overlay != null) UnityEngine.Object.Destroy(overlay.gameObject);
                }
                Images.Clear();
            }
        }
    }
}
