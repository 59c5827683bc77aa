/*
 * Keeps a panel in the HUD's top-right corner listing the local player's active quests with their
 * progress. Update hides the panel when there is no HUD or player, when the tracker is disabled,
 * when a menu is open or when no quest is active. Every half second it builds a signature from
 * each quest's id, progress and completion, and redraws the rows only when that signature changes.
 * BuildRoot recreates the panel whenever the HUD instance changes and clears the signature, so the
 * next check always redraws.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Cities;
using ValheimMMO.Config;
using ValheimMMO.UI;

namespace ValheimMMO.Quests
{
    /// <summary>
    /// Rastreador flutuante, no canto superior direito: as missões
    /// ativas com progresso. Reconstruído quando o <see cref="Hud"/> é recriado.
    /// Some com menus abertos ou sem missões ativas.
    /// </summary>
    public class QuestTracker : MonoBehaviour
    {
        /// <summary>
        /// Fixed width; the height comes from the ContentSizeFitter.
        /// </summary>
        private const float W = 260f;
        private GameObject _root;
        private RectTransform _content;
        private Hud _hud;
        /// <summary>
        /// Last signature drawn; null forces a redraw.
        /// </summary>
        private string _sig;
        /// <summary>
        /// Accumulates unscaled time, so the throttle keeps running while the game's time scale is
        /// zero.
        /// </summary>
        private float _t;

        private void Update()
        {
            Player p = Player.m_localPlayer;
            Hud hud = Hud.instance;
            if (hud == null || p == null || !ModConfig.QuestTrackerEnabled.Value)
            {
                if (_root != null) _root.SetActive(false);
                return;
            }

            // A destroyed Unity object compares equal to null, so a root lost together with an old
            // HUD is rebuilt here as well.
            if (_hud != hud || _root == null) BuildRoot(hud);
            if (_root == null) return;

            bool blocked = Menu.IsVisible() || InventoryGui.IsVisible()
                || StoreGui.IsVisible() || Minimap.IsOpen() || Console.IsVisible();
            List<Quest> active = QuestSystem.Active(p);
            if (blocked || active.Count == 0)
            {
                _root.SetActive(false);
                return;
            }
            _root.SetActive(true);

            _t += Time.unscaledDeltaTime;
            if (_t < 0.5f) return;
            _t = 0f;

            var sb = new StringBuilder();
            foreach (Quest q in active)
                sb.Append(q.Id).Append(':').Append(q.Progress)
                    .Append(q.Complete ? 'c' : '-').Append('|');
            string sig = sb.ToString();
            if (sig == _sig) return;
            _sig = sig;
            Rebuild(active);
        }

        private void BuildRoot(Hud hud)
        {
            _hud = hud;
            // Removes the previous panel so a new HUD never leaves a duplicate behind.
            if (_root != null) Object.Destroy(_root);

            _root = new GameObject("MmoQuestTracker", typeof(RectTransform),
                typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            _root.transform.SetParent(hud.m_rootObject.transform, false);

            var rt = _root.GetComponent<RectTransform>();
            // With the anchor and pivot both in the top-right corner, offsets of 20 and 100 place
            // the panel at (-20, -100), that is, left of and below the corner.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.sizeDelta = new Vector2(W, 0f);
            rt.anchoredPosition = new Vector2(-ModConfig.QuestTrackerOffsetX.Value,
                -ModConfig.QuestTrackerOffsetY.Value);

            var img = _root.GetComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0.35f);
            // Keeps the panel from catching mouse clicks.
            img.raycastTarget = false;

            var vl = _root.GetComponent<VerticalLayoutGroup>();
            vl.padding = new RectOffset(10, 10, 6, 8);
            vl.spacing = 3f;
            vl.childControlWidth = true;
            vl.childControlHeight = true;
            vl.childForceExpandWidth = true;
            vl.childForceExpandHeight = false;

            var csf = _root.GetComponent<ContentSizeFitter>();
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Rows are parented directly to the root.
            _content = rt;
            _sig = null;
        }

        private void Rebuild(List<Quest> active)
        {
            // DestroyImmediate removes the rows at once, so the forced layout below does not count
            // them. The loop runs backwards because each removal shifts the later indices.
            for (int i = _content.childCount - 1; i >= 0; i--)
                Object.DestroyImmediate(_content.GetChild(i).gameObject);

            string muted = GameUi.H(GameUi.Muted);
            string gold = GameUi.H(GameUi.Gold);

            GameUi.Text(_content, "<b>MISSOES</b>", 13f, GameUi.Gold,
                TextAlignmentOptions.Left, 0f, 0f);

            foreach (Quest q in active)
            {
                CityDef city = CitySystem.ByTier(q.Tier);
                // Uses the biome tier's name when no city exists for the tier.
                string where = city?.Name ?? BiomeTiers.Name(q.Tier);
                string prog = q.Complete
                    ? $"<color=#{gold}>completa</color>"
                    : $"<color=#{gold}>{q.Progress}/{q.Required}</color>";
                // Quests not from today show their day.
                string stale = q.FromToday ? "" : $" · dia {q.Day}";

                GameUi.Text(_content,
                    $"{q.ShortTitle}  {prog}\n<size=10><color=#{muted}>{where}{stale}</color></size>",
                    12f, GameUi.TextC, TextAlignmentOptions.Left, 0f, 0f);
            }

            // Resizes the panel now rather than at the next layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
        }
    }
}
