using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.InventorySlots
{
    /// <summary>
    /// Muda só a POSIÇÃO dos slots de equipamento no InventoryGui: em vez da
    /// faixa embaixo da mochila, vira um painel ao lado.
    /// A mecânica da faixa (EquipmentRow) continua intacta; o painel só atua
    /// quando EquipmentRow.Enabled está ligado.
    /// </summary>
    internal static class EquipmentPanel
    {
        private const float Cell = 64f;
        /// <summary>
        /// Spacing between slot origins; a slot is Cell wide, leaving 16 units of gap.
        /// </summary>
        private const float Pitch = 80f;        // Cell + 16

        private const float GapToGrid = 110f;   // folga entre o grid e o painel
        private const float Pad = 22f;

        /// <summary>Posição RELATIVA ao canto do painel (topo-esquerda).</summary>
        private static Vector2 Offset(int slotIndex)
        {
            // Two columns of four rows: slots 1-4 in the left column, 5, 6 and 0 in the right. Any
            // other index lands on the panel corner.
            switch (slotIndex)
            {
                case 1: return new Vector2(0f, 0f);
                case 2: return new Vector2(0f, -1f * Pitch);
                case 3: return new Vector2(0f, -2f * Pitch);
                case 4: return new Vector2(0f, -3f * Pitch);
                case 5: return new Vector2(Pitch, 0f);
                case 6: return new Vector2(Pitch, -1f * Pitch);
                case 0: return new Vector2(Pitch, -2f * Pitch);
                default: return Vector2.zero;
            }
        }

        // ---------- cache (recriado quando o InventoryGui muda) ----------

        private static RectTransform _slotRoot;     // painel onde os slots ficam
        /// <summary>
        /// Parked slots go under an inactive object so they neither draw nor take part in the
        /// Canvas layout.
        /// </summary>
        private static RectTransform _hiddenRoot;   // onde ficam os slots da área morta
        private static RectTransform _background;
        private static Image _bkgSource;            // Bkg vanilla, usado como modelo do fundo
        private static TMP_Text _title;
        private static InventoryGui _gui;

        /// <summary>
        /// Called when InventoryGui is recreated, since the cached transforms belonged to the old
        /// hierarchy.
        /// </summary>
        private static void Reset()
        {
            _slotRoot = null;
            _hiddenRoot = null;
            _background = null;
            _bkgSource = null;
            _title = null;
            _gui = null;
        }

        /// <summary>
        /// Cria (uma vez) o root dos slots como filho do painel do player e o
        /// alinha ao grid a cada chamada. Se o grid não estiver sob o painel, usa
        /// a posição em espaço de mundo.
        /// </summary>
        private static RectTransform EnsureSlotRoot(InventoryGrid grid)
        {
            var gridRoot = grid.m_gridRoot;
            var player = InventoryGui.instance.m_player;
            if (gridRoot == null || gridRoot.parent == null || player == null) return null;

            if (_slotRoot == null)
            {
                var go = new GameObject("MmoEquipSlotRoot", typeof(RectTransform));
                _slotRoot = go.GetComponent<RectTransform>();
                _slotRoot.SetParent(player, false);
                _slotRoot.localScale = Vector3.one;
                _slotRoot.localRotation = Quaternion.identity;
                // Last sibling so the panel draws over the other children of the player panel.
                _slotRoot.SetAsLastSibling();
            }
            _slotRoot.anchorMin = Vector2.zero;
            _slotRoot.anchorMax = Vector2.zero;
            _slotRoot.pivot = gridRoot.pivot;
            _slotRoot.sizeDelta = gridRoot.rect.size;
            var sourceParent = gridRoot.parent;
            // The grid's local position is its pivot point, so the slot root, with the same size
            // and pivot, lands exactly over the grid.
            var gridPos = gridRoot.localPosition;
            if (ToPanelSpace(sourceParent, player, ref gridPos))
            {
                _slotRoot.localPosition = gridPos;
            }
            else
            {
                _slotRoot.position = sourceParent.TransformPoint(gridPos);
            }
            return _slotRoot;
        }

        /// <summary>
        /// Walks up the parents, applying each local scale, rotation and translation, until it
        /// reaches panel. Returns false when panel is not an ancestor, leaving point unchanged.
        /// </summary>
        private static bool ToPanelSpace(Transform from, Transform panel, ref Vector3 point)
        {
            var position = point;
            for (var current = from; current != null; current = current.parent)
            {
                if (current == panel)
                {
                    point = position;
                    return true;
                }

                position = current.localPosition
                    + (current.localRotation * Vector3.Scale(current.localScale, position));
            }
            return false;
        }

        /// <summary>
        /// Root inativo para os slots da área morta da faixa: ficam fora da
        /// hierarquia visível e não entram no layout do Canvas.
        /// </summary>
        private static RectTransform EnsureHiddenRoot()
        {
            if (_hiddenRoot != null) return _hiddenRoot;
            var player = InventoryGui.instance.m_player;
            var go = new GameObject("MmoEquipHiddenRoot", typeof(RectTransform));
            _hiddenRoot = go.GetComponent<RectTransform>();
            _hiddenRoot.SetParent(player, false);
            _hiddenRoot.anchorMin = Vector2.zero;
            _hiddenRoot.anchorMax = Vector2.zero;
            // The object is inactive anyway; the offset just keeps it far from anything visible.
            _hiddenRoot.anchoredPosition = new Vector2(-100000f, 0f); // longe do grid/hotbar por garantia
            go.SetActive(false);
            return _hiddenRoot;
        }

        /// <summary>Fundo copia o visual do Bkg vanilla e fica como primeiro filho do
        /// slot root, desenhado antes dos slots.</summary>
        private static void EnsureBackground(RectTransform slotRoot)
        {
            // Built once per InventoryGui; if "Bkg" is missing it is retried on every call.
            if (_background != null) return;

            var player = InventoryGui.instance.m_player;
            var bkg = player.Find("Bkg") as RectTransform;
            if (bkg == null) return;
            _bkgSource = bkg.GetComponent<Image>();

            var go = new GameObject("MmoEquipBkg", typeof(RectTransform), typeof(Image));
            _background = go.GetComponent<RectTransform>();
            _background.SetParent(slotRoot, false);
            _background.anchorMin = new Vector2(0f, 1f);   // topo-esquerda do slot root
            _background.anchorMax = new Vector2(0f, 1f);
            _background.pivot = new Vector2(0.5f, 0.5f);   // tamanho e anchoredPosition centrados
            _background.localScale = Vector3.one;
            _background.SetAsFirstSibling();               // desenhado antes dos slots

            var img = go.GetComponent<Image>();
            img.raycastTarget = false;                     // não intercepta cliques nos slots
            if (_bkgSource != null)
            {
                img.sprite = _bkgSource.sprite;
                img.material = _bkgSource.material;
                img.color = _bkgSource.color;
                img.type = _bkgSource.type;
                img.pixelsPerUnitMultiplier = _bkgSource.pixelsPerUnitMultiplier;
            }
            else
            {
                // Dark fallback colour used only when the vanilla Bkg has no Image.
                img.color = new Color(0.1f, 0.08f, 0.06f, 0.9f);
            }

            // Título fica dentro do fundo, no topo, sem raycast.
            var anyText = player.GetComponentInChildren<TMP_Text>(true);
            var titleGo = new GameObject("MmoEquipTitle", typeof(RectTransform));
            titleGo.transform.SetParent(_background, false);
            _title = titleGo.AddComponent<TextMeshProUGUI>();
            if (anyText != null)
            {
                _title.font = anyText.font;
                // Reusing the shared material avoids creating a new font material instance.
                _title.fontSharedMaterial = anyText.fontSharedMaterial; // reusa o SDF já carregado
            }
            _title.fontSize = 18f;
            _title.alignment = TextAlignmentOptions.Center;
            _title.text = "EQUIPAMENTO";
            _title.color = new Color(1f, 0.85f, 0.55f);
            _title.raycastTarget = false;
            var tr = _title.rectTransform;
            tr.anchorMin = new Vector2(0f, 1f);
            tr.anchorMax = new Vector2(1f, 1f);
            tr.pivot = new Vector2(0.5f, 1f);
            tr.anchoredPosition = new Vector2(0f, -6f);
            tr.sizeDelta = new Vector2(0f, 24f);
        }

        internal static void UpdateSlots(InventoryGrid grid)
        {
            var gui = InventoryGui.instance;
            if (gui == null || grid != gui.m_playerGrid || Player.m_localPlayer == null) return;

            // InventoryGui recriado tem refs novas: esquece as referências guardadas.
            if (_gui != gui)
            {
                Reset();
                _gui = gui;
            }

            var inventory = grid.m_inventory;
            // Every branch returns before reparenting, so slots are moved only for the local
            // player's inventory while the strip is on.
            if (inventory == null || !EquipmentRow.Enabled || !EquipmentRow.IsPlayerInventory(inventory))
            {
                return;
            }

            var width = inventory.m_width;
            var bagRows = EquipmentRow.BagRows(inventory);
            var eqStart = EquipmentRow.EqRowStart(inventory);

            // O grid original fica só com a altura da mochila.
            grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, bagRows * grid.m_elementSpace);

            var slotRoot = EnsureSlotRoot(grid);
            var stash = EnsureHiddenRoot();
            // The hidden root is created even when this returns early, so later calls can reuse
            // it.
            if (slotRoot == null) return;

            EnsureBackground(slotRoot);

            // Posição inicial do painel, à direita do grid, no espaço do slotRoot.
            var widget = grid.GetWidgetSize();
            var panelX = grid.m_gridRoot.rect.width / 2f - widget.x / 2f;
            // Example: a 400-wide root and 350-wide widget give panelX 25, so the panel starts at
            // 25+350+110+22 = 507, 48 units below the top.
            var panelPos = new Vector2(panelX + widget.x + GapToGrid + Pad, -48f);
            // Mede os slots que realmente ficam no painel para dimensionar o fundo.
            var minX = float.MaxValue;
            var maxX = float.MinValue;
            var topY = float.MinValue;   // coordenadas locais do root: Y cresce para cima
            var botY = float.MaxValue;
            for (var i = 0; i < grid.m_elements.Count; i++)
            {
                var el = grid.m_elements[i];
                if (el == null || el.gameObject == null) continue;
                var row = i / width;
                var x = i % width;
                // Elements are in row-major order, so element i sits at row i/width and column
                // i%width.
                if (row < eqStart) continue;                 // mochila: continua no grid original
                // Index of the slot within the strip. Example: width 8, eqStart 4, element 35 is
                // row 4, column 3, so idx 3.
                var idx = (row - eqStart) * width + x;
                // The strip fills whole rows, so any cells past the last real slot are dead area.
                if (idx >= EquipmentRow.Slots.Length)
                {
                    // Área morta além dos slots reais: vai para o root escondido.
                    el.gameObject.SetActive(false);
                    if (el.transform.parent != stash)
                        el.transform.SetParent(stash, false);
                    continue;
                }

                var slot = EquipmentRow.Slots[idx];
                el.gameObject.SetActive(true);
                if (el.transform.parent != slotRoot)
                {
                    el.transform.SetParent(slotRoot, false);
                    // Placed after the background, which is the first child, so it draws on top of
                    // it.
                    el.transform.SetAsLastSibling();        // desenha por cima do fundo
                }

                var rt = el.transform as RectTransform;
                var p = panelPos + Offset(idx);
                rt.anchoredPosition = p;
                minX = Mathf.Min(minX, p.x);
                // Tracks the bounding box of the placed cells, with Y growing upward, so the
                // bottom edge is p.y - Cell.
                maxX = Mathf.Max(maxX, p.x + Cell);
                topY = Mathf.Max(topY, p.y);
                botY = Mathf.Min(botY, p.y - Cell);

                // Rótulo com o nome do slot.
                var bind = el.transform.Find("binding");
                var btxt = bind != null ? bind.GetComponent<TMP_Text>() : null;
                if (btxt != null)
                {
                    bind.gameObject.SetActive(true);
                    btxt.enabled = true;
                    btxt.overflowMode = TextOverflowModes.Overflow;
                    btxt.textWrappingMode = TextWrappingModes.NoWrap;
                    btxt.fontSize = 11f;
                    btxt.text = slot.Name;
                    // The existing "binding" text child is reused to show the slot name; wrapping
                    // is off so long names overflow instead of breaking into lines.
                    btxt.rectTransform.anchoredPosition = new Vector2(30f, 4f);
                    btxt.rectTransform.sizeDelta = new Vector2(64f, 14f);
                }
            }

            // minX stays at MaxValue when no slot was placed; in that case the background keeps
            // its previous size.
            if (_background != null && minX < float.MaxValue)
            {
                const float titleH = 26f;
                // Shifted up half the title height so the extra titleH room sits above the slots.
                // Example: a 144-wide, 304-tall column block gives 188 by 374.
                var center = new Vector2((minX + maxX) / 2f, (topY + botY) / 2f + titleH / 2f);
                var expectedSize = new Vector2(maxX - minX + Pad * 2f,
                                               (topY - botY) + Pad * 2f + titleH);
                _background.sizeDelta = expectedSize;
                _background.anchoredPosition = center;
            }
        }

    }

    /// <summary>
    /// Reposiciona os slots de equipamento logo depois que o InventoryGrid
    /// termina de montar a fileira.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class InventoryGrid_UpdateGui_EquipPanelPatch
    {
        private static void Postfix(InventoryGrid __instance)
        {
            try
            {
                // Grids que não são o do player são ignorados dentro de UpdateSlots.
                EquipmentPanel.UpdateSlots(__instance);
            }
            catch (Exception e)
            {
                // Logs only the first failure per key, so an error repeated on every UpdateGui
                // does not flood the log.
                if (InventorySlots_Log.Once("panel"))
                    Plugin.Log.LogWarning($"[Inventario] painel de equipamento: {e}");
            }
        }
    }

    internal static class InventorySlots_Log
    {
        private static readonly System.Collections.Generic.HashSet<string> _once =
            new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// HashSet.Add returns true only the first time a key is added.
        /// </summary>
        public static bool Once(string k) => _once.Add(k);
    }
}
