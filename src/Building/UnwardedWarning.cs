using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Core;
using ValheimMMO.Map;
using ValheimMMO.Server;
using ValheimMMO.Territory;
using ValheimMMO.UI;

namespace ValheimMMO.Building
{
    // Tells the builder when the placement ghost is on ground no ward protects: a banner
    // above the HUD while they hover there, and a centre message if they place there anyway.
    // "Protected" means inside someone's ward, or within the mini radius of a public-ward
    // portal.
    [HarmonyPatch]
    public static class UnwardedWarning
    {
        /// <summary>
        /// Title and Line are used both for the banner text and for the centre message.
        /// </summary>
        public const string Title = "Outside your ward";
        public const string Line = "You do not own this land. Anyone can destroy this building at any time.";
        /// <summary>
        /// The ghost check runs at most this often, about three times a second; between checks the
        /// banner follows the last result.
        /// </summary>
        public const float CheckEvery = 0.34f;
        // Centre messages: the first is immediate, after that only when no unprotected
        // placement happened for this long.
        public const float RepeatAfter = 600f;

        private static readonly HarmonyLib.AccessTools.FieldRef<Player, GameObject> Ghost =
            HarmonyLib.AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        private static RectTransform _root;
        private static float _next, _lastOutside = float.NegativeInfinity;
        private static bool _warn;
        public static int CenterShown;

        // "Shown" means the banner gameObject is up, what a player would actually see.
        public static bool Shown => _root != null && _root.gameObject.activeSelf;

        public static bool Protected(Vector3 at)
        {
            // Any ward at the point wins first. The portal test uses XZ distance only, so height
            // never matters, and it is skipped when the radius is zero or less.
            if (Access.WardAt(at)) return true;
            // A public-ward portal's mini radius.
            if (PortalWard.Radius > 0f)
                foreach (var z in PortalWard.Portals())
                    if (z != null && z.GetBool("mmo_miniward", false) && Utils.DistanceXZ(z.GetPosition(), at) < PortalWard.Radius)
                        return true;
            return false;
        }

        // One call gates both paths: the piece has to be destroyable by wear and tear, not a
        // plant, not a ward or portal, and standing on unprotected ground.
        public static bool WarnFor(Piece piece, Vector3 at)
        {
            // With no territory client active, or GmBypass.Local set, nothing is ever warned
            // about.
            if (piece == null || !TerritoryClient.Active || GmBypass.Local) return false;
            // Only pieces with WearNTear can be destroyed, so others are skipped; plants are left
            // out too.
            if (piece.GetComponent<WearNTear>() == null || piece.GetComponent<Plant>() != null) return false;
            // Ward and portal prefabs are never warned about.
            var name = Utils.GetPrefabName(piece.gameObject);
            if (Array.IndexOf(Access.WardPrefabs, name) >= 0 || Array.IndexOf(Access.PortalPrefabs, name) >= 0)
                return false;
            return !Protected(at);
        }

        // Runs on the HUD tick. Only a living, place-mode player with the HUD visible gets
        // checked; otherwise the banner just goes away.
        public static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || !p.InPlaceMode() || Hud.instance == null || Hud.IsUserHidden()
                || UiKit.Canvas == null)
            {
                // Clearing _warn here keeps the banner hidden after a return until the next check,
                // even if the last result was true.
                _warn = false;
                if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                return;
            }

            if (Time.time >= _next)
            {
                _next = Time.time + CheckEvery;
                var ghost = Ghost(p);
                // A hidden ghost, or none at all, counts as nothing to warn about.
                _warn = ghost != null && ghost.activeSelf && WarnFor(p.GetSelectedPiece(), ghost.transform.position);
            }

            if (_warn)
            {
                // Built on first need; UiKit.Canvas was checked non-null above.
                if (_root == null) Build();
                if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
                // Sit below the space the compass reserves.
                float y = -(120f + Compass.Reserved);
                // Rewritten only when off by more than half a unit, so a steady layout is not
                // touched every tick. With Compass.Reserved at 40, y is -160.
                if (Mathf.Abs(_root.anchoredPosition.y - y) > 0.5f) _root.anchoredPosition = new Vector2(0f, y);
            }
            else if (_root != null && _root.gameObject.activeSelf)
                _root.gameObject.SetActive(false);
        }

        // Small on purpose: a two-line strip near the top of the screen.
        private static void Build()
        {
            _root = UiKit.Rect("ValheimMMO_UnwardedWarning", UiKit.Canvas, new Vector2(0.5f, 1f), new Vector2(0f, -120f),
                new Vector2(640f, 104f), new Vector2(0.5f, 1f));
            // The banner must not swallow clicks meant for the game.
            _root.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
            UiKit.Plate(_root, 0.8f, true);

            var title = UiKit.Fill(_root, Title, TextStyle.Hud, new Color(1f, 0.42f, 0.2f, 1f), TextAnchor.UpperCenter, 16f, 12f, 16f, 0f);
            title.fontSize = 30;
            var line = UiKit.Fill(_root, Line, TextStyle.Hud, Theme.TextDanger, TextAnchor.LowerCenter, 20f, 0f, 20f, 12f);
            line.fontSize = 16;
            line.horizontalOverflow = HorizontalWrapMode.Wrap;
            title.horizontalOverflow = HorizontalWrapMode.Wrap;
        }

        // Actually placing outside your ward: the prefix remembers which piece goes where,
        // the postfix announces it only if the placement succeeded.
        private static Piece _placing;
        private static Vector3 _placingAt;

        /// <summary>
        /// The ghost position is read here, before the placement runs.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static void TryPlace_Pre(Player __instance, Piece piece)
        {
            // Cleared first so every early return leaves nothing for the postfix.
            _placing = null;
            if (__instance != Player.m_localPlayer || piece == null) return;
            var ghost = Ghost(__instance);
            if (ghost == null) return;
            _placing = piece;
            _placingAt = ghost.transform.position;
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPostfix]
        private static void TryPlace_Post(Player __instance, bool __result)
        {
            // Taken immediately: every path out of here must leave _placing null, or the
            // next failed placement would announce against ground it never touched.
            var piece = _placing;
            _placing = null;
            if (!__result || piece == null || __instance != Player.m_localPlayer) return;
            // A failure here is only logged, so it never breaks placement.
            try { NotePlaced(__instance, piece, _placingAt); }
            catch (Exception ex) { Plugin.Log.LogDebug("Unwarded warning: " + ex.Message); }
        }

        // The decision, with the ground passed in.
        public static bool NotePlaced(Player p, Piece piece, Vector3 at)
        {
            if (!WarnFor(piece, at)) return false;
            float now = Time.time;
            // With RepeatAfter at 600: message at 100, silent at 500, silent at 1050 (550 after
            // 500), message at 1700 (650 after 1050).
            bool say = !_everMessaged || now - _lastOutside >= RepeatAfter;
            _lastOutside = now; // timed from the last unprotected placement: a pacing builder stays quiet
            if (!say) return false;
            _everMessaged = true;
            CenterShown++;
            if (p != null) p.Message(MessageHud.MessageType.Center, Title + "\n" + Line, 0, null);
            return true;
        }

        // What counts as "seen this" must not outlive the session: the statics live for the
        // whole process.
        private static bool _everMessaged;

        /// <summary>
        /// The banner is left as it is; only the message pacing and the counter start over.
        /// </summary>
        public static void ResetSession()
        {
            _everMessaged = false;
            _lastOutside = float.NegativeInfinity;
            CenterShown = 0;
        }

        // Diagnostic snapshot.
        public static object State(Player p, Vector3? at)
        {
            var ghost = p != null ? Ghost(p) : null;
            var piece = p != null ? p.GetSelectedPiece() : null;
            // The point used is the given one, else the ghost, else the player, else the origin.
            var v = at ?? (ghost != null ? ghost.transform.position : (p != null ? p.transform.position : Vector3.zero));
            // protected_ because protected is a C# keyword.
            return new
            {
                shown = Shown,
                title = Title,
                line = Line,
                ghost = ghost != null && ghost.activeSelf,
                piece = piece != null ? piece.name : null,
                at = new { x = v.x, z = v.z },
                protected_ = Protected(v),
                warnable = WarnFor(piece, v),
                center_shown = CenterShown,
                ever_msg = _everMessaged,
            };
        }
    }
}
