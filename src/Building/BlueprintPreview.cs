/*
 * Shows blueprints as pictures and tooltip text on the client. Want asks BlueprintClient for a
 * blueprint's view, at most once per 20 seconds per id, and Store records the answer or the
 * refusal. Model builds a stripped clone of the pieces on a private layer far below the origin,
 * and Render draws it with a hidden camera and two lights. Picture caches stills per id, Tick
 * places a hover panel next to the item tooltip, and Viewer keeps its own turnable model. Store
 * and ForgetAll bump Version, which makes cached text lines and viewer models be rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.Core;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Building
{
    [HarmonyPatch]
    public static class BlueprintPreview
    {
        /// <summary>
        /// Answers by blueprint id. Store removes an id from Refusals when it lands here and from
        /// here when it is refused, so an id is never in both.
        /// </summary>
        private static readonly Dictionary<string, BlueprintView> Views = new Dictionary<string, BlueprintView>();
        private static readonly Dictionary<string, string> Refusals = new Dictionary<string, string>();
        /// <summary>
        /// Unscaled time of the last request per id. Only ForgetAll clears it, so a refused or
        /// answered id keeps its stamp.
        /// </summary>
        private static readonly Dictionary<string, float> AskedAt = new Dictionary<string, float>();

        private static readonly Dictionary<string, RenderTexture> Pictures = new Dictionary<string, RenderTexture>();
        /// <summary>
        /// Ids in the order their pictures were added, oldest first, used by Picture to evict.
        /// </summary>
        private static readonly List<string> PictureOrder = new List<string>();
        private const int PictureW = 320;
        private const int PictureH = 224;

        /// <summary>
        /// Every model is built around this point, far below the play area, so the isolated camera
        /// sees only it.
        /// </summary>
        private static readonly Vector3 Origin = new Vector3(0f, -2600f, 0f);

        /// <summary>
        /// Tooltip text keyed by "id|Version", with the time it was made.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<float, string>> LinesCache = new Dictionary<string, KeyValuePair<float, string>>();

        public static int Renders { get; private set; }
        /// <summary>
        /// Bumped by every Store and ForgetAll. Lines and Viewer compare against it to notice new
        /// data.
        /// </summary>
        public static int Version { get; private set; }

        public static BlueprintView Known(string id) { return !string.IsNullOrEmpty(id) && Views.TryGetValue(id, out var v) ? v : null; }

        public static string RefusalOf(string id) { return string.IsNullOrEmpty(id) || !Refusals.TryGetValue(id, out var r) ? null : r; }

        /// <summary>
        /// Returns the known view, or null while waiting. A refused id returns null without a new
        /// request. Example: a call at t=100 sends a request, calls up to t=120 return null
        /// quietly, and a call at t=121 with no answer yet asks again.
        /// </summary>
        public static BlueprintView Want(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            var view = Known(id);
            if (view != null || Refusals.ContainsKey(id)) return view;
            if (AskedAt.TryGetValue(id, out var at) && Time.unscaledTime - at < 20f) return null;
            AskedAt[id] = Time.unscaledTime;
            BlueprintClient.Request("preview", new { Id = id });
            return null;
        }

        /// <summary>
        /// A non-null `refused` files the id as refused with that message, dropping any earlier
        /// view; null files `v` as the current view.
        /// </summary>
        internal static void Store(BlueprintView v, string refused)
        {
            if (v == null || string.IsNullOrEmpty(v.Id)) return;
            if (refused != null)
            {
                Refusals[v.Id] = refused;
                Views.Remove(v.Id);
            }
            else
            {
                Views[v.Id] = v;
                Refusals.Remove(v.Id);
            }

            // The old still is released, so the next Picture call draws the new data.
            Forget(v.Id);
            Version++;
        }

        public static void ForgetAll()
        {
            Views.Clear();
            Refusals.Clear();
            AskedAt.Clear();
            // Release frees the GPU memory; the texture objects themselves are then dropped from
            // the cache.
            foreach (var p in Pictures.Values) if (p != null) p.Release();
            Pictures.Clear();
            PictureOrder.Clear();
            Version++;
        }

        private static void Forget(string id)
        {
            if (Pictures.TryGetValue(id, out var p) && p != null) p.Release();
            Pictures.Remove(id);
            PictureOrder.Remove(id);
        }

        /// <summary>
        /// The render layer for every clone. The camera and both lights cull to this one layer
        /// only.
        /// </summary>
        private static int Layer { get { return Mannequin.Layer; } }

        private static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
        }

        // A clone must carry none of what makes something real: nothing to collide with,
        // no light, no sound and no particles.
        private static void Strip(GameObject go)
        {
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (var l in go.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(l);
            foreach (var a in go.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(a);
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The renderer is looked up before its system is destroyed and removed after it.
                var psr = ps.GetComponent<ParticleSystemRenderer>();
                UnityEngine.Object.DestroyImmediate(ps);
                if (psr != null) UnityEngine.Object.DestroyImmediate(psr);
            }
        }

        /// <summary>
        /// Spawns each piece at `at` plus its offset, passing Strip to LocalPrefab.Spawn. Pieces
        /// keep their world positions under the root. Returns null for an empty list, when prefabs
        /// can't be looked up, or when none spawned. The root survives scene loads, so the caller
        /// must destroy it.
        /// </summary>
        public static GameObject Model(BlueprintView v, Vector3 at)
        {
            if (v == null || v.List.Count == 0 || !LocalPrefab.CanFind) return null;
            var root = new GameObject("ValheimMMO_BlueprintModel_" + v.Id);
            UnityEngine.Object.DontDestroyOnLoad(root);
            root.transform.position = at;
            int placed = 0;
            foreach (var p in v.List)
            {
                var go = LocalPrefab.Spawn(p.Prefab, at + p.Pos, p.Rot, Strip, false, null);
                if (go == null) continue;
                go.transform.SetParent(root.transform, true);
                placed++;
            }

            // Runs after all pieces are parented, so every child ends up on the render layer.
            SetLayer(root.transform, Layer);
            if (placed == 0)
            {
                UnityEngine.Object.Destroy(root);
                return null;
            }

            return root;
        }

        // Bounds from the renderers, not the colliders: Strip deletes those, and a picture is
        // framed by what it looks like. Falls back to a one-metre box if there are none.
        public static Bounds BoundsOf(GameObject root)
        {
            // Inactive renderers are skipped, since the search excludes them.
            var rs = root.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) return new Bounds(root.transform.position, Vector3.one);
            var b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            return b;
        }

        private static Camera _camera;
        private static Light _key;
        private static Light _fill;

        /// <summary>
        /// Built once and reused. The camera stays disabled so it draws only when Render calls it,
        /// and the transparent clear colour leaves the picture without a backdrop.
        /// </summary>
        private static void MakeCamera()
        {
            if (_camera != null) return;
            var co = new GameObject("ValheimMMO_BlueprintCamera");
            UnityEngine.Object.DontDestroyOnLoad(co);
            _camera = co.AddComponent<Camera>();
            _camera.enabled = false;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _camera.fieldOfView = 30f;
            _camera.nearClipPlane = 0.3f;

            var ko = new GameObject("ValheimMMO_BlueprintKeyLight");
            // The lights hang under the camera object, but Render sets their rotations outright.
            ko.transform.SetParent(co.transform, false);
            _key = ko.AddComponent<Light>();
            _key.type = LightType.Directional;
            _key.intensity = 1.25f;
            _key.color = new Color(1f, 0.95f, 0.86f);
            _key.shadows = LightShadows.None;
            _key.enabled = false;

            var fo = new GameObject("ValheimMMO_BlueprintFillLight");
            fo.transform.SetParent(co.transform, false);
            _fill = fo.AddComponent<Light>();
            _fill.type = LightType.Directional;
            _fill.intensity = 0.55f;
            _fill.color = new Color(0.75f, 0.82f, 1f);
            _fill.shadows = LightShadows.None;
            _fill.enabled = false;
        }

        // Lit by its own two lights, since the sun doesn't reach it. `yaw` and `pitch` turn the view.
        public static void Render(GameObject root, RenderTexture target, float yaw, float pitch = 30f)
        {
            if (root == null || target == null) return;
            MakeCamera();
            if (!target.IsCreated()) target.Create();
            var b = BoundsOf(root);
            // Fits a sphere around the bounds into the vertical field of view. Example: extents
            // (3, 2, 6) give a radius of 7, and 7 / sin 15° × 1.05 puts the camera about 28.4 m
            // from the centre.
            float radius = Mathf.Max(1f, b.extents.magnitude);
            float dist = radius / Mathf.Sin(_camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.05f;
            // The camera sits back along its own forward axis from the centre, so it always looks
            // at the model; positive pitch looks down on it.
            var rot = Quaternion.Euler(pitch, yaw + 180f, 0f);
            _camera.transform.position = b.center - rot * Vector3.forward * dist;
            _camera.transform.rotation = rot;
            // Reaches past the far side of the sphere, with 5 m to spare.
            _camera.farClipPlane = dist + radius * 2f + 5f;
            _camera.aspect = (float)target.width / target.height;
            _camera.targetTexture = target;
            _camera.cullingMask = 1 << Layer;
            _key.cullingMask = _fill.cullingMask = 1 << Layer;
            // Both lights turn with the yaw, so the model is lit the same way from every angle.
            _key.transform.rotation = Quaternion.Euler(50f, yaw + 140f, 0f);
            _fill.transform.rotation = Quaternion.Euler(20f, yaw - 60f, 0f);
            _key.enabled = _fill.enabled = true;
            // Fog and the lights are put back in the finally block, even if rendering throws.
            bool fog = RenderSettings.fog;
            RenderSettings.fog = false;           // would swallow a model this far out of the world
            try { _camera.Render(); }
            finally
            {
                RenderSettings.fog = fog;
                _key.enabled = _fill.enabled = false;
            }
            // Counted only when the render call returned.
            Renders++;
        }

        // Still pictures are rendered once and cached; past 24 the oldest goes first.
        public static RenderTexture Picture(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // A cached texture that is no longer created is drawn again.
            if (Pictures.TryGetValue(id, out var p) && p != null && p.IsCreated()) return p;

            var v = Want(id);
            // Returns null while the view is pending, refused or empty, and always in headless
            // mode.
            if (v == null || v.List.Count == 0 || Headless.Is) return null;      // nothing to draw at all
            // All stills share Origin, since each model is destroyed right after its one render.
            var root = Model(v, Origin);
            if (root == null) return null;

            var tex = new RenderTexture(PictureW, PictureH, 24, RenderTextureFormat.ARGB32)
            {
                antiAliasing = 2,
                name = "ValheimMMO_Blueprint_" + id
            };
            tex.Create();
            // The still is fixed at yaw 35 and the default pitch of 30.
            try { Render(root, tex, 35f); }
            finally { UnityEngine.Object.Destroy(root); }

            Pictures[id] = tex;
            PictureOrder.Add(id);
            while (PictureOrder.Count > 24) Forget(PictureOrder[0]);
            return tex;
        }

        /// <summary>
        /// Text is reused for one second per id and Version. The item isn't part of the key, and
        /// once more than 64 keys pile up the whole cache is emptied.
        /// </summary>
        public static string Lines(string id, ItemDrop.ItemData item = null)
        {
            string key = id + "|" + Version;
            if (LinesCache.TryGetValue(key, out var hit) && Time.unscaledTime - hit.Key < 1f) return hit.Value;
            string v = MakeLines(id, item);
            if (LinesCache.Count > 64) LinesCache.Clear();
            LinesCache[key] = new KeyValuePair<float, string>(Time.unscaledTime, v);
            return v;
        }

        /// <summary>
        /// The tooltip fields are read by reflection. m_current and m_tooltip are read without an
        /// instance, m_text from a given tooltip; a missing field leaves null, which the ?. calls
        /// turn into a null result.
        /// </summary>
        private static readonly FieldInfo CurrentTip = AccessTools.Field(typeof(UITooltip), "m_current");
        private static readonly FieldInfo ShownTip = AccessTools.Field(typeof(UITooltip), "m_tooltip");
        private static readonly FieldInfo TipText = AccessTools.Field(typeof(UITooltip), "m_text");
        /// <summary>
        /// Which blueprint item each vanilla tooltip was last built for, read by Hovered.
        /// </summary>
        private static readonly Dictionary<UITooltip, ItemDrop.ItemData> TooltipItems = new Dictionary<UITooltip, ItemDrop.ItemData>();

        /// <summary>
        /// A refusal outranks everything. While the view is pending, only the piece count stored on
        /// the item is shown; a deleted blueprint shows one line.
        /// </summary>
        private static string MakeLines(string id, ItemDrop.ItemData item)
        {
            BlueprintView v = Want(id);
            var sb = new System.Text.StringBuilder();
            string refused = RefusalOf(id);
            if (refused != null) return "\n<color=#e07a5f>" + refused + "</color>";
            if (v == null)
            {
                string n = item != null ? Blueprints.Get(item, "ValheimMMO.BlueprintPieces") : "";
                return "\n<color=#c8c8c8>" + (n.Length > 0 ? n + " pieces. " : "") + "Reading the drawing...</color>";
            }

            if (v.Deleted) return "\n<color=#e07a5f>This blueprint no longer exists.</color>";
            sb.Append("\n<color=#e8c872>Drawn by " + v.Maker + "</color>");
            // Sizes are rounded up, so 4.2 m reads as 5 m.
            sb.Append("\n" + v.Count + " pieces, about " + Mathf.CeilToInt(v.X) + " x " + Mathf.CeilToInt(v.Z) + " m, " + Mathf.CeilToInt(v.Y) + " m high");
            var mats = Blueprints.Materials(v.List);
            if (mats.Count > 0) sb.Append("\nAll plans together need: " + GhostBuild.Describe(mats));

            var me = Player.m_localPlayer;
            if (me != null)
            {
                // Piece names whose recipe the local player doesn't know, localised and without
                // duplicates. Only the first six are listed and "..." marks the rest.
                var unknown = v.List.Select(x => LocalPrefab.Find(x.Prefab)?.GetComponent<Piece>())
                    .Where(pc => pc != null && !me.IsRecipeKnown(pc.m_name)).Select(pc => Localization.instance.Localize(pc.m_name)).Distinct().ToList();
                if (unknown.Count > 0)
                    sb.Append("\n<color=#e07a5f>You don't know yet: " + string.Join(", ", unknown.Take(6).ToArray()) + (unknown.Count > 6 ? "..." : "") + " (left out when laid out)</color>");
            }

            sb.Append("\n<color=#c8c8c8>Use it with a hammer out to lay it out as plans. Single use.</color>");
            return sb.ToString();
        }

        /// <summary>
        /// Appends the blueprint lines to every blueprint item's tooltip text.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        private static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result)
        {
            if (!Blueprints.IsBlueprint(item)) return;
            __result += Lines(Blueprints.IdOf(item), item);
        }

        // Remembers which tooltip shows which blueprint, so the hover picture can find it,
        // and retitles the tooltip with the blueprint's own title.
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip))]
        [HarmonyPostfix]
        private static void InventoryGrid_CreateItemTooltip(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip)
        {
            if (tooltip == null) return;
            if (!Blueprints.IsBlueprint(item))
            {
                TooltipItems.Remove(tooltip);
                return;
            }

            // Emptied at once past 400 entries so it can't keep growing as tooltips are made.
            if (TooltipItems.Count > 400) TooltipItems.Clear();
            TooltipItems[tooltip] = item;
            // Reuses the text the tooltip already holds, falling back to a fresh GetTooltip(-1).
            string text = (TipText?.GetValue(tooltip) as string) ?? item.GetTooltip(-1);
            tooltip.Set(Blueprints.Title(item), text, __instance.m_tooltipAnchor);
        }

        public static bool HoverShown { get { return _hover != null && _hover.gameObject.activeSelf; } }
        public static string HoverId { get; private set; }

        private static RectTransform _hover;
        private static RawImage _hoverImage;
        private static Text _hoverText;
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// ItemTooltip is asked first. Otherwise the current vanilla tooltip must be active and
        /// mapped in TooltipItems. `box` is what the panel is placed against.
        /// </summary>
        private static ItemDrop.ItemData Hovered(out RectTransform box)
        {
            box = null;
            var shown = ItemTooltip.ShownItem;
            if (Blueprints.IsBlueprint(shown))
            {
                box = ItemTooltip.Box;
                return shown;
            }

            var cur = CurrentTip?.GetValue(null) as UITooltip;
            var go = ShownTip?.GetValue(null) as GameObject;
            if (cur == null || go == null || !go.activeInHierarchy || !TooltipItems.TryGetValue(cur, out var item)) return null;
            // The first child of the tooltip object if it has one, else the object itself.
            box = go.transform.childCount > 0 ? go.transform.GetChild(0) as RectTransform : go.transform as RectTransform;
            return item;
        }

        /// <summary>
        /// A 336 × 240 panel pivoted at its top-right. No part of it takes raycasts, so it doesn't
        /// catch the pointer.
        /// </summary>
        private static void MakeHover()
        {
            _hover = UiKit.Rect("ValheimMMO_BlueprintHover", UiKit.Canvas, Vector2.zero, Vector2.zero, new Vector2(336f, 240f), new Vector2(1f, 1f));
            UiKit.Plate(_hover, 0.97f, true);
            var img = UiKit.Stretch("Picture", _hover, 8f).gameObject.AddComponent<RawImage>();
            img.raycastTarget = false;
            _hoverImage = img;
            _hoverText = UiKit.Fill(UiKit.Stretch("Label", _hover, 12f), "", TextStyle.Small, Theme.TextDim);
            foreach (var g in _hover.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
            _hover.gameObject.SetActive(false);
        }

        /// <summary>
        /// Each call hides the panel when nothing qualifies; otherwise it shows the blueprint's
        /// picture, or a refusal or wait message, beside the tooltip.
        /// </summary>
        public static void Tick()
        {
            if (Headless.Is) return;
            var item = Hovered(out var box);
            if (item == null || box == null || UiKit.Canvas == null)
            {
                if (_hover != null && _hover.gameObject.activeSelf) _hover.gameObject.SetActive(false);
                HoverId = null;
                return;
            }

            if (_hover == null) MakeHover();
            string id = Blueprints.IdOf(item);
            HoverId = id;
            var tex = Picture(id);
            _hoverImage.texture = tex;
            _hoverImage.enabled = tex != null;
            _hoverText.text = tex != null ? "" : (RefusalOf(id) ?? "Reading the drawing...");
            if (!_hover.gameObject.activeSelf) _hover.gameObject.SetActive(true);
            // Moved last among its siblings so it draws above them.
            _hover.SetAsLastSibling();

            // Left of the tooltip box, or right of it when there is no room on the left.
            box.GetWorldCorners(Corners);
            float s = _hover.lossyScale.x;
            float width = _hover.rect.width * s;
            // GetWorldCorners gives bottom-left, top-left, top-right, bottom-right, so [1] and [2]
            // are the top corners. Example at scale 1: a box whose left edge is at x = 200 gives
            // 192 - 336 < 0, so the panel flips to the right.
            var p = new Vector3(Corners[1].x - 8f * s, Corners[1].y, 0f);
            _hover.pivot = new Vector2(1f, 1f);
            if (p.x - width < 0f) { p = new Vector3(Corners[2].x + 8f * s, Corners[2].y, 0f); _hover.pivot = new Vector2(0f, 1f); }
            _hover.position = p;
        }

        public sealed class Viewer
        {
            public RenderTexture Texture { get; private set; }
            public readonly string Id;
            public float Yaw = 35f;
            public float Pitch = 30f;
            private GameObject _root;
            /// <summary>
            /// Shared by all viewers. Eight positions 120 m apart start 400 m from Origin; the
            /// ninth viewer reuses the first position.
            /// </summary>
            private static int _slot;
            private readonly Vector3 _at;
            /// <summary>
            /// NaN equals nothing, so the first Tick always renders.
            /// </summary>
            private float _renderedYaw = float.NaN, _renderedPitch = float.NaN;
            private int _renderedVersion = -1;

            public Viewer(string id, int width, int height)
            {
                Id = id;
                _at = Origin + new Vector3(400f + 120f * (_slot++ % 8), 0f, 0f);   // past the still ones
                Texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
                {
                    antiAliasing = 4,
                    name = "ValheimMMO_BlueprintView"
                };
                Texture.Create();
            }

            public bool Ready { get { return _root != null; } }

            /// <summary>
            /// Rebuilds the model when there is none or Version moved. Redraws only when the angles
            /// changed or the texture had been released.
            /// </summary>
            public void Tick()
            {
                var v = Want(Id);
                if (v == null) return;
                if (_root == null || _renderedVersion != Version)
                {
                    // Destroy waits until the end of the frame, so the old model is deactivated at
                    // once to keep it out of this frame's render of the new one.
                    if (_root != null) { _root.SetActive(false); UnityEngine.Object.Destroy(_root); }
                    _root = Model(v, _at);
                    _renderedVersion = Version;
                    _renderedYaw = float.NaN;
                }

                bool wasReleased = !Texture.IsCreated();
                if (wasReleased) Texture.Create();                  // a released texture has to be created again
                // A texture that was just recreated is drawn even if the angles didn't change.
                if (_root == null || (!wasReleased && _renderedYaw == Yaw && _renderedPitch == Pitch)) return;
                Render(_root, Texture, Yaw, Pitch);
                _renderedYaw = Yaw;
                _renderedPitch = Pitch;
            }

            /// <summary>
            /// The texture is only released, and Tick would create it again.
            /// </summary>
            public void Dispose()
            {
                if (_root != null) UnityEngine.Object.Destroy(_root);
                _root = null;
                if (Texture != null) Texture.Release();
            }
        }

        // Dragging with the left button turns the viewer's model.
        public sealed class Drag : MonoBehaviour, IBeginDragHandler, IDragHandler
        {
            public Viewer View;
            public void OnBeginDrag(PointerEventData e) { }
            public void OnDrag(PointerEventData e)
            {
                if (View == null || e.button != PointerEventData.InputButton.Left) return;
                // Half a degree per pixel across, wrapped into 0 to 360. Example: 350 plus a 100
                // px drag becomes 40. Vertical moves 0.3° per pixel, kept between 5 and 80.
                View.Yaw = Mathf.Repeat(View.Yaw + e.delta.x * 0.5f, 360f);
                View.Pitch = Mathf.Clamp(View.Pitch - e.delta.y * 0.3f, 5f, 80f);  // past both poles flips the figure round
            }
        }
    }
}
