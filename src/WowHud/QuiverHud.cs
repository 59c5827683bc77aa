using UnityEngine;
using UnityEngine.UI;
using UiTheme = ValheimMMO.UI.Theme;
using UiTextStyle = ValheimMMO.UI.TextStyle;
using UiKit = ValheimMMO.UI.UiKit;
using UiSprites = ValheimMMO.UI.KitSprites;
using UiQuiverPockets = ValheimMMO.UI.QuiverPockets;
using Q = ValheimMMO.Loot.Quivers;

namespace ValheimMMO.WowHud
{
    // Where the worn quiver shows its three loads, floating just above and left of the action
    // bar's left end. Three small pockets, the active one brighter: the one the next shot comes
    // from.
    public static class QuiverHud
    {
        const float Size = 30f;
        const float Gap = 4f;
        static RectTransform _root;
        static readonly Image[] Icons = new Image[3];
        static readonly Image[] Rims = new Image[3];
        static readonly Text[] Counts = new Text[3];
        static string _shown;

        public static void Create(RectTransform bar)
        {
            // Cleared so the first Tick after a rebuild always redraws.
            _shown = null;
            // Three 30 pockets and two 4 gaps make a 98 wide strip.
            const float w = 3 * Size + 2 * Gap;
            // The pivot at the bottom-right sits on the bar's top-left corner, moved 8 left and 8
            // up.
            _root = UiKit.Rect("QuiverHud", bar, new Vector2(0f, 1f), new Vector2(-8f, 8f), new Vector2(w, Size), new Vector2(1f, 0f));

            for (int i = 0; i < 3; i++)
            {
                var pocket = UiKit.Rect("Pocket" + (i + 1), _root, new Vector2(0f, 0.5f), new Vector2(i * (Size + Gap), 0f), new Vector2(Size, Size), new Vector2(0f, 0.5f));
                // The shadow reaches 4 beyond the pocket on every side.
                UiKit.Img(UiKit.Stretch("Shadow", pocket, -4f), UiSprites.Shadow, new Color(0f, 0f, 0f, 0.5f), false);
                UiKit.Img(pocket, UiSprites.Circle, new Color(UiTheme.WoodDark.r, UiTheme.WoodDark.g, UiTheme.WoodDark.b, 0.92f), false);
                Icons[i] = UiKit.Img(UiKit.Stretch("Icon", pocket, 5f), null, Color.white, false);
                Icons[i].preserveAspect = true;
                Rims[i] = UiKit.Img(UiKit.Stretch("Rim", pocket, 0f), UiSprites.RingThin, UiTheme.TabRimIdle, false);
                var count = UiKit.Rect("Count", pocket, new Vector2(0.5f, 0f), new Vector2(0f, -13f), new Vector2(38f, 13f), new Vector2(0.5f, 0f));
                Counts[i] = UiKit.Fill(count, "", UiTextStyle.HudSmall, UiTheme.GoldBright, TextAnchor.MiddleCenter, 0f, 0f, 0f, 0f);
            }
            _root.gameObject.SetActive(false);
        }

        // Shown while a quiver is worn; it only redraws when the pockets' signature changes.
        public static void Tick(Player p)
        {
            if (_root == null || p == null) return;
            ItemDrop.ItemData worn = Q.Enabled ? Q.Worn(p) : null;
            // The signature is read every frame, so a crafted or spent arrow shows in the count
            // at once, not on the next slot swap.
            string now = worn == null ? "" : UiQuiverPockets.Signature(p);
            // With no quiver the signature is "", so hiding happens once and later frames return
            // here.
            if (now == _shown) return;
            _shown = now;
            _root.gameObject.SetActive(worn != null);
            if (worn == null) return;

            // Loads is read for exactly three pockets.
            string[] loads = Q.Loads(worn);
            int active = Q.Active(worn);
            for (int i = 0; i < 3; i++)
            {
                bool filled = loads[i].Length > 0;
                int have = filled ? Q.Count(p, loads[i]) : 0;
                // Only a filled pocket can be highlighted as active.
                bool on = i == active && filled;
                Icons[i].sprite = filled ? Q.IconOf(loads[i]) : null;
                Icons[i].enabled = Icons[i].sprite != null;
                // Active pockets are fully opaque. Others show at half alpha when you have arrows
                // for them, and at a quarter when you have none.
                Icons[i].color = on ? Color.white : new Color(1f, 1f, 1f, have > 0 ? 0.5f : 0.25f);
                Rims[i].color = on ? UiTheme.GoldBright : filled ? UiTheme.Gold * new Color(1f, 1f, 1f, 0.6f) : UiTheme.TabRimIdle;
                // Only the active pocket shows its count.
                Counts[i].text = on ? have.ToString() : "";
            }
        }

        /// <summary>
        /// activeInHierarchy also reads false while the action bar itself is hidden.
        /// </summary>
        public static bool Showing => _root != null && _root.gameObject.activeInHierarchy;
    }
}
