using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Config;

namespace ValheimMMO.UI
{
    // Botao de personagem na barra de avatares da pagina do inventario.
    // Copia o botao OnOpenSkills do proprio jogo (desenhos e tamanho iguais
    // aos outros avatares). O clique e do mod: abre o painel de personagem
    // (CharacterDialog ou o painel do MmoUI, conforme a config) e nao a
    // janela do vanilla.
    internal static class CharacterButton
    {
        private static Button _button;
        private static InventoryGui _gui;

        internal static void Ensure(InventoryGui gui)
        {
            if (gui == null || gui.m_info == null)
            {
                return;
            }
            // O InventoryGui pode ser recriado (troca de cena); o botao vai junto.
            if (_gui != gui)
            {
                _gui = gui;
                _button = null;
            }
            // Show runs each time the inventory opens. This check keeps the button from being
            // added more than once per InventoryGui.
            if (_button != null)
            {
                return;
            }
            Button modelo = null;
            Button segundo = null;
            foreach (Button b in gui.m_info.GetComponentsInChildren<Button>(true))
            {
                // Only direct children or grandchildren of m_info count as avatar-bar buttons. The
                // last such button seen is kept as the model in case none calls OnOpenSkills.
                if (b.transform.parent == gui.m_info || b.transform.parent.parent == gui.m_info)
                {
                    segundo = b;
                    for (int i = 0; i < b.onClick.GetPersistentEventCount(); i++)
                    {
                        if (b.onClick.GetPersistentMethodName(i) == "OnOpenSkills")
                        {
                            modelo = b;
                            break;
                        }
                    }
                    if (modelo != null)
                    {
                        break;
                    }
                }
            }
            if (modelo == null)
            {
                modelo = segundo;
            }
            // With no button found under m_info, nothing is added. The next Show tries again
            // because _button is still null.
            if (modelo == null)
            {
                return;
            }
            GameObject go = Object.Instantiate(modelo.gameObject, modelo.transform.parent, false);
            go.name = "MmoCharacterButton";
            _button = go.GetComponent<Button>();
            // Replaces the copied click event so that the clone does not also run the vanilla
            // OnOpenSkills handler.
            _button.onClick = new Button.ButtonClickedEvent();
            _button.onClick.AddListener(Toggle);

            // Redistribuicao por PASSO: os avatares ativos da barra sao espalhados
            // entre a posicao do primeiro e a do ultimo, abrindo um espaco no fim,
            // e o nosso entra na posicao que era do ultimo.
            RectTransform rt = go.GetComponent<RectTransform>();
            RectTransform modeloRt = modelo.GetComponent<RectTransform>();
            Transform pai = modelo.transform.parent;
            List<RectTransform> outros = new List<RectTransform>();
            foreach (Selectable sel in pai.GetComponentsInChildren<Selectable>(true))
            {
                // Only active, direct siblings are repositioned. Inactive ones keep their place
                // and the new button itself is left out.
                if (sel.transform.parent == pai && sel.gameObject != go && sel.gameObject.activeSelf)
                {
                    outros.Add(sel.GetComponent<RectTransform>());
                }
            }
            outros.Sort((RectTransform a, RectTransform b) => a.anchoredPosition.x.CompareTo(b.anchoredPosition.x));
            // With fewer than two other avatars there is no span to split, so the copy is placed
            // 96 units to the right of the model.
            if (outros.Count >= 2)
            {
                float primeiro = outros[0].anchoredPosition.x;
                float ultimo = outros[outros.Count - 1].anchoredPosition.x;
                // Spreads the active avatars over the span between the first and last, leaving one
                // step free at the end. With 4 avatars at x 0, 96, 192 and 288, the step is 72, so
                // they move to 0, 72, 144 and 216 and the new button takes 288.
                float passo = (ultimo - primeiro) / outros.Count;
                for (int i = 0; i < outros.Count; i++)
                {
                    outros[i].anchoredPosition = new Vector2(primeiro + passo * i, outros[i].anchoredPosition.y);
                }
                rt.anchoredPosition = new Vector2(ultimo, modeloRt.anchoredPosition.y);
            }
            else
            {
                rt.anchoredPosition = modeloRt.anchoredPosition + new Vector2(96f, 0f);
            }

            // Desenho: elmo de bronze, para reconhecer como "personagem".
            // Se o item nao existir, mantem a imagem herdada do botao vanilla.
            Image img = go.GetComponentInChildren<Image>(true);
            GameObject prefab = ObjectDB.instance?.GetItemPrefab("HelmetBronze");
            Sprite[] icones = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
            if (img != null && icones != null && icones.Length > 0 && icones[0] != null)
            {
                // Prefere o Image mais estreito do botao.
                Image icone = img;
                // Picks the narrowest Image in the clone for the helmet icon. The first Image
                // found is used when no other is narrower.
                foreach (Image i in go.GetComponentsInChildren<Image>(true))
                {
                    if (i.rectTransform.rect.width < icone.rectTransform.rect.width)
                    {
                        icone = i;
                    }
                }
                icone.sprite = icones[0];
                icone.color = Color.white;
            }

            // Tooltip em portugues no UITooltip herdado do botao copiado
            // (no proprio objeto ou em um filho).
            UITooltip tooltip = go.GetComponent<UITooltip>() ?? go.GetComponentInChildren<UITooltip>(true);
            if (tooltip != null)
            {
                tooltip.m_text = "Personagem: level, atributos, especializacao, grupo e cla";
                tooltip.m_topic = "Personagem";
            }
            go.SetActive(true);
        }

        private static void Toggle()
        {
            // The click does nothing while there is no local player.
            if (Player.m_localPlayer == null)
            {
                return;
            }
            if (ModConfig.UnityUiPanel.Value)
            {
                CharacterDialog.Toggle();
            }
            else
            {
                MmoUI.PanelOpen = !MmoUI.PanelOpen;
            }
        }

        internal static void Reset()
        {
            _button = null;
            _gui = null;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class InventoryGui_Show_CharacterButtonPatch
    {
        /// <summary>
        /// The exception is caught and logged so that a failure building the button does not break
        /// InventoryGui.Show.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                CharacterButton.Ensure(__instance);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[UI] botao Personagem: " + e.Message);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "OnDestroy")]
    internal static class InventoryGui_OnDestroy_CharacterButtonPatch
    {
        /// <summary>
        /// Clears both cached references once the InventoryGui is destroyed.
        /// </summary>
        private static void Postfix()
        {
            CharacterButton.Reset();
        }
    }
}
