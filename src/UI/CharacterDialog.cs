/*
 * Builds and runs a character panel made entirely in code inside the game's inventory screen. Open
 * first makes sure that screen is visible. Ensure then builds the frame once per InventoryGui
 * instance, and Rebuild destroys and recreates every row of the scroll content for the selected
 * tab. Tick, given a frame delta, closes the panel when the inventory hides or Escape is pressed,
 * and handles a delayed reopen after the on-screen keyboard. Every half second it compares a state
 * signature with the one saved by the last Rebuild and redraws only when they differ. Most button
 * callbacks change progression, group or clan state and then call Rebuild(true), which keeps the
 * scroll position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.Config;
using ValheimMMO.Progression;

namespace ValheimMMO.UI
{
    /// <summary>
    /// "Personagem" (C): janela de verdade que BARRA o jogo enquanto aberta — input trancado, cursor
    /// liberado, nada de mundo, inimigo ou loot é clicado por baixo. Um painel dedicado, todo feito
    /// no código, com abas: Atributos, Especializações, Grupo e Clã.
    /// </summary>
    internal static class CharacterDialog
    {
        /// <summary>
        /// Panel root. It is null until Ensure builds it, and it is reset to null when the game's
        /// InventoryGui instance changes.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// InventoryGui that _root was built under. Ensure compares it with InventoryGui.instance
        /// to detect that the game UI was recreated.
        /// </summary>
        private static InventoryGui _gui;
        /// <summary>
        /// Content of the scroll view. Every tab writes its rows here, and Clear empties it before
        /// each rebuild.
        /// </summary>
        private static RectTransform _content;
        private static ScrollRect _scroll;

        /// <summary>
        /// The next five fields are copied from the game's own UI so that the panel borrows its
        /// font, background sprite and button looks. Any of them may be null, and then the
        /// primitives fall back to plain defaults.
        /// </summary>
        private static TMP_Text _fontSource;
        private static Image _bkgSource;
        private static Button _btnTemplate;
        private static Button _upTemplate;
        private static Button _downTemplate;
        private static readonly List<Button> _tabButtons = new List<Button>();

        /// <summary>
        /// Palette for text and rich-text colour tags. M turns these into the hex strings placed
        /// inside &lt;color=#...&gt;.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.72f, 0.3f);
        private static readonly Color Muted = new Color(0.75f, 0.7f, 0.6f);
        private static readonly Color Bonus = new Color(1f, 0.62f, 0.2f);
        private static readonly Color TextC = new Color(0.98f, 0.95f, 0.88f);
        private static readonly Color Good = new Color(0.62f, 0.9f, 0.62f);
        private static readonly Color Bad = new Color(0.9f, 0.4f, 0.35f);

        // 0 Atributos | 1 Especialização | 3 Grupo | 4 Clã
        private static int _tab;
        /// <summary>
        /// Seconds since the last signature check, accumulated from the dt passed to Tick and reset
        /// at 0.5.
        /// </summary>
        private static float _refreshT;

        // Fundar clã — campos esperando o teclado (continua no SERVIDOR — a janela clássica não abre nunca).
        private static string _clanName;
        private static string _clanTag;
        /// <summary>
        /// First click on "Sair do cla" only sets this flag, and the button label turns into a
        /// confirmation. The second click leaves the clan and clears the flag.
        /// </summary>
        private static bool _clanConfirmLeave;

        /// <summary>
        /// Panel size in canvas units. W is also used in Rebuild to split the tab row width between
        /// the tabs.
        /// </summary>
        private const float W = 700f;
        private const float H = 760f;

        /// <summary>
        /// Checks activeSelf, not activeInHierarchy, so it only tracks the panel's own flag.
        /// </summary>
        internal static bool IsOpen => _root != null && _root.activeSelf;

        // ------------------------------------------------------------------
        // Abrir / fechar
        // ------------------------------------------------------------------

        internal static void Toggle()
        {
            // Toggles between Open and Close, with IsOpen deciding which.
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        internal static void Open()
        {
            // Without a local player or an inventory screen there is nothing to show or attach to,
            // so the call does nothing.
            if (Player.m_localPlayer == null || InventoryGui.instance == null) return;

            // Garante que o Container do jogo está aberto: é ele que detém o input e o cursor enquanto estiver aberto.
            if (!InventoryGui.IsVisible()) InventoryGui.instance.Show(null, 1);

            // Ensure can leave _root null, so the check below stops Open before SetActive is
            // called on a missing object.
            Ensure();
            if (_root == null) return;
            _root.SetActive(true);
            // In Unity UI a later sibling draws on top, so this puts the panel above the rest of
            // the inventory screen.
            _root.transform.SetAsLastSibling();
            MmoUI.PanelOpen = true; // trava o patch do cursor e o UiPowersPanel
            // If a tab throws while it is being built, the error is logged and Close runs. That
            // keeps MmoUI.PanelOpen from staying true over a broken, half-filled panel.
            try
            {
                Rebuild();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[UI] erro ao montar o painel de personagem: {e}");
                Close();
            }
        }

        internal static void Close()
        {
            // PanelOpen is cleared even when _root is null, so the flag cannot stay set after a UI
            // rebuild.
            if (_root != null) _root.SetActive(false);
            MmoUI.PanelOpen = false;
        }

        internal static void OnInventoryHidden()
        {
            // Exposed for the inventory screen's hide path, so the panel never stays visible over
            // a closed inventory.
            if (IsOpen) Close();
        }

        /// <summary>
        /// Time at which Tick should reopen the panel. A negative value means no reopen is pending.
        /// </summary>
        private static float _reopenAt = -1f;

        /// <summary>Reabre o painel logo após um teclado fechar: o frame que o fecha traz o input
        /// de volta e mataria o reabrir síncrono; aqui é adiantado para a aba do clã.</summary>
        internal static void ReopenSoon()
        {
            // With the 0.15 s delay, the reopen happens in a later frame than the keyboard close.
            // Tick also waits until the keyboard is no longer visible.
            _reopenAt = Time.time + 0.15f;
        }

        internal static void Tick(float dt)
        {
            // The pending reopen is checked before IsOpen because the panel is closed while the
            // keyboard is up. The field is cleared first so the reopen fires only once.
            if (_reopenAt > 0f && Time.time >= _reopenAt && !TextInput.IsVisible())
            {
                _reopenAt = -1f;
                _tab = 4; // depois do teclado o painel volta para o CLA, não para os atributos
                Open();
                return;
            }
            if (!IsOpen) return;
            // O Container do jogo fecha por si (distância, morte, cutscene): fechamos junto.
            if (Player.m_localPlayer == null || !InventoryGui.IsVisible()) { Close(); return; }
            if (ZInput.GetKeyDown(KeyCode.Escape)) { Close(); return; }

            // Redraw is throttled. For example, at 60 fps dt is about 0.0167, so the signature is
            // built about once every 30 frames instead of on every frame.
            _refreshT += dt;
            if (_refreshT >= 0.5f)
            {
                _refreshT = 0f;
                // Rebuild stores the new signature in _lastSignature, so an unchanged state costs
                // only the string build and one comparison.
                if (Signature(Player.m_localPlayer) != _lastSignature) Rebuild(true);
            }
        }

        // Assinatura do que a aba em foco mostra — número que sobe (vida, XP) sem isso envelhece na tela.
        private static string _lastSignature;

        // ------------------------------------------------------------------
        // Construção do painel (uma vez por InventoryGui)
        // ------------------------------------------------------------------

        private static void Ensure()
        {
            InventoryGui gui = InventoryGui.instance;
            // A new InventoryGui instance means the old panel is gone with the old UI. Dropping
            // the reference forces a fresh build under the new parent.
            if (_gui != gui)
            {
                _root = null; // o painel é filho da UI do jogo, então morre junto com ela
                _gui = gui;
            }
            if (_root != null) return;

            // The panel is parented under the inventory root when it exists, otherwise under the
            // InventoryGui transform itself.
            Transform parent = gui.m_inventoryRoot != null ? gui.m_inventoryRoot : gui.transform;
            _bkgSource = gui.m_player != null ? gui.m_player.Find("Bkg")?.GetComponent<Image>() : null;
            // For the font, the texts dialog topic label is preferred. The fallback is the first
            // TMP_Text found under the GUI, inactive ones included.
            _fontSource = gui.m_textsDialog != null && gui.m_textsDialog.m_textAreaTopic != null
                ? gui.m_textsDialog.m_textAreaTopic
                : gui.GetComponentInChildren<TMP_Text>(true);
            // Button templates are cloned from the crafting tab and the quality up/down arrows.
            // Btn replaces their label, listeners and size.
            _btnTemplate = gui.m_tabCraft;
            _upTemplate = gui.m_qualityLevelUp;
            _downTemplate = gui.m_qualityLevelDown;

            _root = new GameObject("MmoCharacterDialog", typeof(RectTransform));
            _root.transform.SetParent(parent, false);

            RectTransform rt = _root.GetComponent<RectTransform>();
            rt.anchorMax = rt.anchorMin = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(W, H);
            // Centred on the parent and nudged 10 units down.
            rt.anchoredPosition = new Vector2(0f, -10f);

            Image bkg = Image(_root.transform, "Bkg");
            Stretch(bkg.rectTransform);
            // The player panel background is copied field by field, sliced type and
            // pixels-per-unit included, so the borders match. Otherwise a dark brown fill is used.
            if (_bkgSource != null)
            {
                bkg.sprite = _bkgSource.sprite;
                bkg.material = _bkgSource.material;
                bkg.color = _bkgSource.color;
                bkg.type = _bkgSource.type;
                bkg.pixelsPerUnitMultiplier = _bkgSource.pixelsPerUnitMultiplier;
            }
            else
            {
                bkg.color = new Color(0.16f, 0.11f, 0.07f, 0.96f);
            }
            // The full-size background takes raycasts across the whole panel rectangle, so clicks
            // on empty panel areas stop here.
            bkg.raycastTarget = true;

            // The title is anchored to the top edge, 18 units down and 34 tall. A sizeDelta x of
            // -40 keeps it 20 units inside each side.
            TMP_Text title = Text(_root.transform, "PERSONAGEM", 26f, Gold, TextAlignmentOptions.Center);
            RectTransform trt = title.rectTransform;
            trt.anchorMin = new Vector2(0f, 1f);
            trt.anchorMax = new Vector2(1f, 1f);
            trt.pivot = new Vector2(0.5f, 1f);
            trt.anchoredPosition = new Vector2(0f, -18f);
            trt.sizeDelta = new Vector2(-40f, 34f);

            Button close = Btn(_root.transform, "X", () => Close(), 34f, 30f);
            RectTransform crt = close.GetComponent<RectTransform>();
            crt.anchorMax = crt.anchorMin = crt.pivot = new Vector2(1f, 1f);
            crt.anchoredPosition = new Vector2(-16f, -14f);

            // The scroll view leaves 28 units on each side, 26 at the bottom and 60 at the top for
            // the title and the close button. The usable content width is therefore 700 − 56 =
            // 644.
            GameObject scroll = new GameObject("Scroll", typeof(RectTransform), typeof(ScrollRect), typeof(RectMask2D), typeof(Image));
            scroll.transform.SetParent(_root.transform, false);
            RectTransform srt = scroll.GetComponent<RectTransform>();
            srt.anchorMin = new Vector2(0f, 0f);
            srt.anchorMax = new Vector2(1f, 1f);
            srt.pivot = new Vector2(0.5f, 1f);
            srt.offsetMin = new Vector2(28f, 26f);
            srt.offsetMax = new Vector2(-28f, -60f);
            // A nearly invisible Image gives the viewport a graphic to raycast against, so wheel
            // and drag input reach the ScrollRect over empty areas.
            scroll.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);

            _scroll = scroll.GetComponent<ScrollRect>();
            _scroll.horizontal = false;
            _scroll.vertical = true;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 40f;

            // The content is anchored to the top of the viewport with zero side offsets, so it
            // takes the viewport's width. ContentSizeFitter grows its height to the preferred
            // height of the stacked rows, which is what makes it scroll.
            GameObject content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(scroll.transform, false);
            _content = content.GetComponent<RectTransform>();
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.offsetMin = Vector2.zero;
            _content.offsetMax = Vector2.zero;

            VerticalLayoutGroup vlg = content.GetComponent<VerticalLayoutGroup>();
            vlg.childAlignment = TextAnchor.UpperLeft;
            // The vertical group controls each child's size and stretches it to full width, but
            // not in height. Each row's height comes from its own LayoutElement.
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            vlg.spacing = 4f;
            vlg.padding = new RectOffset(4, 4, 4, 12);
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _scroll.content = _content;
            _scroll.viewport = srt;
        }

        /// <summary>
        /// Sets anchors to the full parent rectangle with zero offsets, so the element fills its
        /// parent exactly.
        /// </summary>
        private static void Stretch(RectTransform r)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;
        }

        // ------------------------------------------------------------------
        // Primitivas de UI
        // ------------------------------------------------------------------

        private static Image Image(Transform parent, string name)
        {
            // Images are created with raycasts off by default. Only the panel background turns
            // them back on.
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image img = go.GetComponent<Image>();
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Largura/altura entram no próprio componente LayoutElement: em linhas horizontais,
        /// o resolvido altura×largura virava caixas quadradas.</summary>
        private static TMP_Text Text(Transform parent, string text, float size, Color color,
            TextAlignmentOptions align = TextAlignmentOptions.Left, float width = 0f, float height = 0f)
        {
            // Each label gets a new TextMeshProUGUI with the font and material borrowed from
            // _fontSource when one was found. Rich text is on, so callers can embed <b>, <size>
            // and <color> tags.
            GameObject go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            if (_fontSource != null)
            {
                t.font = _fontSource.font;
                t.fontSharedMaterial = _fontSource.fontSharedMaterial;
            }
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.text = text;
            t.richText = true;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;

            // A positive width fixes the label to that width (preferred and min, no flex).
            // Otherwise flexibleWidth 1 lets it take the row space left over after the fixed-width
            // siblings. For example, in the attribute row the EFFECT column gets whatever remains
            // after 170+60+38+38+60 units and the spacing.
            LayoutElement le = go.AddComponent<LayoutElement>();
            if (width > 0f)
            {
                le.preferredWidth = width;
                le.minWidth = width;
                le.flexibleWidth = 0f;
            }
            else
            {
                le.flexibleWidth = 1f;
            }
            if (height > 0f) le.preferredHeight = height;
            return t;
        }

        private static Button Btn(Transform parent, string label, UnityAction onClick, float w, float h, Button template = null)
        {
            // The caller's template wins, otherwise the crafting tab template is used. If neither
            // exists, a plain brown button with a centred label is made from scratch.
            template = template ?? _btnTemplate;
            GameObject go;
            if (template != null)
            {
                go = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
                // Um botão de base resolvido vira caixa quadrada: largura/altura sempre por último.
                foreach (TMP_Text t in go.GetComponentsInChildren<TMP_Text>(true))
                {
                    t.text = label;
                    t.textWrappingMode = TextWrappingModes.NoWrap;
                    t.overflowMode = TextOverflowModes.Overflow;
                    t.fontSize = Mathf.Min(t.fontSize, 16f);
                }
                // Papel muda, dicas do jogo não competem pelo clique num painel que já explica sozinho.
                UITooltip tip = go.GetComponent<UITooltip>();
                // Emptying the tooltip text and topic stops the template's game tooltip from
                // appearing over this button.
                if (tip != null) { tip.m_text = ""; tip.m_topic = ""; }
            }
            else
            {
                go = new GameObject("Btn", typeof(RectTransform), typeof(Image), typeof(Button));
                go.transform.SetParent(parent, false);
                go.GetComponent<Image>().color = new Color(0.3f, 0.22f, 0.14f, 1f);
                TMP_Text fallback = Text(go.transform, label, 14f, TextC, TextAlignmentOptions.Center);
                Stretch(fallback.rectTransform);
            }
            go.name = "Btn_" + label;
            go.SetActive(true);

            Button b = go.GetComponent<Button>();
            // A new event replaces any listeners copied from the template, so a click runs only
            // the given callback.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(onClick);
            b.interactable = true;

            RectTransform rt = go.GetComponent<RectTransform>();
            // The size is set both on the RectTransform and as min/preferred on a LayoutElement,
            // one reused if the template already has it, with flexibleWidth 0. That way a parent
            // layout group gives the button exactly w×h.
            rt.sizeDelta = new Vector2(w, h);
            LayoutElement le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.preferredWidth = w;
            le.minWidth = w;
            le.preferredHeight = h;
            le.minHeight = h;
            le.flexibleWidth = 0f;
            return b;
        }

        private static RectTransform Row(Transform parent, float h, float spacing = 8f)
        {
            // A horizontal strip for a single line of controls. Children are placed left to right
            // at their own LayoutElement sizes, and the strip itself is locked to height h and
            // stretches across the width.
            GameObject go = new GameObject("Row", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            HorizontalLayoutGroup hlg = go.GetComponent<HorizontalLayoutGroup>();
            hlg.childAlignment = TextAnchor.MiddleLeft;
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            hlg.spacing = spacing;
            LayoutElement le = go.GetComponent<LayoutElement>();
            le.preferredHeight = h;
            le.minHeight = h;
            le.flexibleWidth = 1f;
            return go.GetComponent<RectTransform>();
        }

        private static void Space(Transform parent, float h)
        {
            // An empty block whose only job is to add h units of vertical gap inside a layout
            // group.
            GameObject go = new GameObject("Space", typeof(RectTransform), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            go.GetComponent<LayoutElement>().preferredHeight = h;
            go.GetComponent<LayoutElement>().minHeight = h;
        }

        /// <summary>
        /// A 2-unit, semi-transparent gold line that spans the full width.
        /// </summary>
        private static void Separator(Transform parent)
        {
            Image line = Image(parent, "Sep");
            line.color = new Color(1f, 0.85f, 0.55f, 0.35f);
            LayoutElement le = line.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = 2f;
            le.minHeight = 2f;
            le.flexibleWidth = 1f;
        }

        /// <summary>
        /// A dark 22-unit bar whose child fill is anchored from the left edge to pct of the width,
        /// clamped to 0..1, and inset 2 units on every side. For example, pct 0.4 fills 40% of the
        /// bar minus the insets, and 1.3 fills all of it.
        /// </summary>
        private static void Bar(Transform parent, float pct, string label, Color fill)
        {
            Image back = Image(parent, "Bar");
            back.color = new Color(0f, 0f, 0f, 0.55f);
            LayoutElement le = back.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = 22f;
            le.minHeight = 22f;
            le.flexibleWidth = 1f;

            Image f = Image(back.transform, "Fill");
            f.color = fill;
            RectTransform frt = f.rectTransform;
            frt.anchorMin = new Vector2(0f, 0f);
            frt.anchorMax = new Vector2(Mathf.Clamp01(pct), 1f);
            frt.offsetMin = new Vector2(2f, 2f);
            frt.offsetMax = new Vector2(-2f, -2f);

            TMP_Text t = Text(back.transform, label, 13f, Color.white, TextAlignmentOptions.Center);
            Stretch(t.rectTransform);
            // Text always adds a LayoutElement. Removing it leaves the label sized only by the
            // stretched anchors over the bar.
            UnityEngine.Object.Destroy(t.GetComponent<LayoutElement>());
        }

        private static void Clear()
        {
            if (_content == null) return;
            // Children are removed back to front because each removal shifts the later indices.
            // DestroyImmediate removes them right away, so the rebuild in the same frame does not
            // lay out the old rows alongside the new ones.
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(_content.GetChild(i).gameObject);
            }
        }

        // ------------------------------------------------------------------
        // Assinatura + abas
        // ------------------------------------------------------------------

        private static string Signature(Player player)
        {
            // Encodes, as one pipe- and comma-separated string, everything any tab shows. Any
            // difference from the last Rebuild's string causes a redraw. A missing progression
            // gives an empty string.
            PlayerProgress prog = PlayerProgress.Get(player);
            if (prog == null) return "";
            StringBuilder sb = new StringBuilder();
            sb.Append(_tab).Append('|').Append(prog.Level).Append('|').Append(prog.Xp).Append('|')
              .Append(prog.SpentPoints).Append('|').Append(prog.UnspentPoints);
            foreach (int v in prog.Spent) sb.Append(',').Append(v);
            sb.Append('|').Append(Titles.ActiveId(player)).Append('|').Append(Titles.Earned(player).Count);

            sb.Append('|').Append(Social.Group.Members.Count).Append('|').Append(Social.Group.Invites.Count)
              .Append('|').Append(Social.Group.LeaderUid);
            foreach (Social.Group.Member m in Social.Group.Members)
            {
                Player p = Social.Group.FindPlayer(m.Uid);
                // Member health is rounded, and far-away members get -1. Health going from 83.4 to
                // 83.2 keeps the value 83 and no redraw, while a member walking out of range
                // changes it to -1.
                sb.Append(',').Append(m.Uid).Append(':').Append(p != null ? Mathf.RoundToInt(p.GetHealth()) : -1);
            }
            sb.Append('|').Append(Social.Group.Invitable().Count);

            Social.Clan.Info clan = Social.Clan.Mine;
            // Without a clan, zeros stand in for its fields. Including LastMessage means a new
            // clan message alone is enough to redraw.
            sb.Append('|').Append(clan != null ? clan.Id : 0).Append('|').Append(clan != null ? clan.Xp : 0L)
              .Append('|').Append(clan != null ? clan.Bank : 0).Append('|').Append(clan != null ? clan.Members.Count : 0)
              .Append('|').Append(Social.Clan.Invites.Count).Append('|').Append(Social.Clan.LastMessage);
            if (clan != null)
            {
                foreach ((long uid, string nm) in clan.Members) sb.Append(',').Append(uid).Append(Social.Clan.IsOnline(uid) ? 'o' : 'x');
                sb.Append('|').Append(Social.Clan.Invitable().Count);
            }

            // The specialization part is only added when the feature is on. Skill levels are
            // rounded like health, so fractional training gains only redraw when they cross a
            // whole level.
            Specialization spec = ModConfig.SpecEnabled.Value ? Specialization.Get(player) : null;
            if (spec != null)
            {
                sb.Append('|').Append(spec.Available(player)).Append('|').Append(spec.SpentTotal);
                Skills skills = player.GetSkills();
                foreach (Skills.SkillType st in Specialization.Allowed) sb.Append(',').Append(Mathf.RoundToInt(skills.GetSkill(st).m_level));
            }

            // The draft clan fields and the leave confirmation are included so that local changes
            // to them, like typing or the first leave click, also redraw on the next check.
            sb.Append('|').Append(_clanName).Append('|').Append(_clanTag).Append('|').Append(_clanConfirmLeave);
            return sb.ToString();
        }

        private static void SetTab(int tab)
        {
            // Switching tab always rebuilds from the top, because Rebuild is called without
            // keepScroll.
            _tab = tab;
            Rebuild();
        }

        internal static void Rebuild(bool keepScroll = false)
        {
            // Rebuild does nothing while the panel is closed or not yet built. Callers therefore
            // don't need to check IsOpen before calling it.
            if (!IsOpen || _content == null) return;
            Player player = Player.m_localPlayer;
            PlayerProgress prog = PlayerProgress.Get(player);
            if (player == null || prog == null) return;

            // With keepScroll the current normalized position is saved before the content is
            // cleared. Otherwise 1 is used, which is the top of the list.
            float scroll = keepScroll && _scroll != null ? _scroll.verticalNormalizedPosition : 1f;
            Clear();
            // The signature is stored at the start of the rebuild, and Tick compares against it.
            _lastSignature = Signature(player);

            bool maxed = prog.Level >= ModConfig.MaxLevel.Value;

            // --- identidade do jogador
            {
            RectTransform who = Row(_content, 30f, 8f);
            // The faction tag shows only when factions are enabled and the player has one (Mine >
            // 0). The clan tag is wrapped in its own colour.
            string facTag = Factions.Factions.Enabled && Factions.Factions.Mine > 0 ? Factions.Factions.Tag(Factions.Factions.Mine) + " " : "";
            string tag = Social.Clan.Enabled && Social.Clan.Mine != null ? $"<color=#F2C766>[{Social.Clan.Mine.Tag}]</color> " : "";
            string titleName = Progression.Titles.ActiveName(player);
            Text(who, facTag + tag + "<b>" + player.GetPlayerName() + "</b>" + (titleName != null ? $"  <color=#C9A6FF>{titleName}</color>" : ""), 18f, TextC);
            // The right-hand level label is fixed at 200 units wide. The "/ max" suffix is hidden
            // once the level reaches the configured maximum.
            Text(who, $"<b>Level {prog.Level}</b>" + (maxed ? "" : $" <size=13><color=#{ColorUtility.ToHtmlStringRGB(Muted)}>/ {ModConfig.MaxLevel.Value}</color></size>"), 22f, Gold, TextAlignmentOptions.Right, 200f);
            // A maxed level shows a full bar with a fixed label instead of XP numbers. The
            // percentage is pct×100 with no decimals, so 0.456 shows as "46%".
            float pct = maxed ? 1f : prog.LevelProgress;
            Bar(_content, pct, maxed ? "LEVEL MAXIMO" : $"{prog.Xp} / {prog.XpForNextLevel} XP  ({pct * 100f:0}%)", new Color(0.35f, 0.5f, 0.9f, 0.95f));
            Space(_content, 6f);
            }

            // --- abas: Atributos | Especialização (quando ligada)
            Specialization spec = ModConfig.SpecEnabled.Value ? Specialization.Get(player) : null;
            // The attributes tab label counts TotalPoints minus SpentPoints. Specialization points
            // come from spec.Available, and stay 0 when the feature is off.
            int freePts = prog.TotalPoints - prog.SpentPoints;
            int specPts = spec != null ? spec.Available(player) : 0;

            // Tab ids are 0, 1, 3 and 4, with no 2. The Attributes tab always exists, and the
            // others are added only when their feature is on. A pending invite replaces the count
            // with "(!)".
            List<(int id, string label)> tabs = new List<(int, string)>
            {
                (0, freePts > 0 ? $"Atributos ({freePts})" : "Atributos")
            };
            if (spec != null) tabs.Add((1, specPts > 0 ? $"Especializacao ({specPts})" : "Especializacao"));
            if (ModConfig.GroupEnabled.Value) tabs.Add((3, Social.Group.Invites.Count > 0 ? "Grupo (!)" : Social.Group.InGroup ? $"Grupo ({Social.Group.Members.Count})" : "Grupo"));
            if (Social.Clan.Enabled) tabs.Add((4, Social.Clan.Invites.Count > 0 ? "Cla (!)" : Social.Clan.Mine != null ? $"Cla [{Social.Clan.Mine.Tag}]" : "Cla"));
            // If the selected tab was disabled by config, or never existed, the panel falls back
            // to Attributes.
            if (!tabs.Any(t => t.id == _tab)) _tab = 0;

            RectTransform tabRow = Row(_content, 34f, 6f);
            // Tabs share the 644-unit content width minus 6 units between each pair. With 4 tabs
            // that is (700 − 56 − 18) / 4 = 156.5 each, and with 1 tab it is 644.
            float w = (W - 56f - 6f * (tabs.Count - 1)) / tabs.Count;
            foreach ((int id, string label) in tabs)
            {
                int tabId = id;
                Button b = Btn(tabRow, label, () => SetTab(tabId), w, 32f);
                Image img = b.GetComponent<Image>() ?? b.GetComponentInChildren<Image>();
                // The selected tab keeps a white image and gold text. The others get a grey,
                // slightly transparent tint and normal text colour.
                if (img != null) img.color = id == _tab ? Color.white : new Color(0.7f, 0.7f, 0.7f, 0.85f);
                foreach (TMP_Text t in b.GetComponentsInChildren<TMP_Text>()) t.color = id == _tab ? Gold : TextC;
            }
            Space(_content, 6f);
            Separator(_content);
            Space(_content, 6f);

            // Any id not matched here, including 0, builds the Attributes tab.
            switch (_tab)
            {
                case 1:
                    BuildSpecialization(player, prog, spec);

                    break;
                case 3:
                    BuildGroup(player);
                    break;
                case 4:
                    BuildClan(player);
                    break;
                default:
                    BuildAttributes(player, prog, spec);
                    break;
            }

            // Forcing layout now makes the content's final height known, so the restored
            // normalized scroll position lands on the same spot rather than being applied to the
            // old or zero height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            if (_scroll != null) _scroll.verticalNormalizedPosition = keepScroll ? scroll : 1f;
        }

        /// <summary>
        /// Returns the colour as RRGGBB hex with no leading '#'. Callers add the '#' inside their
        /// colour tags.
        /// </summary>
        private static string M(Color c) => ColorUtility.ToHtmlStringRGB(c);

        // ------------------------------------------------------------------
        // Aba ATRIBUTOS
        // ------------------------------------------------------------------

        private static void BuildAttributes(Player player, PlayerProgress prog, Specialization spec)
        {
            // The header and the + buttons here use UnspentPoints.
            int freePts = prog.UnspentPoints;
            Text(_content, freePts > 0
                ? $"<color=#{M(Gold)}><b>{freePts}</b></color> ponto{(freePts == 1 ? "" : "s")} para distribuir"
                : $"<color=#{M(Muted)}>Nenhum ponto disponivel</color>", 15f, TextC);
            Space(_content, 2f);

            // Column headers whose widths match the row cells below: 170, 60, an 84-unit blank
            // over the two 38-unit buttons and their spacing, 60, then the flexible effect column.
            RectTransform head = Row(_content, 18f, 8f);
            Text(head, $"<color=#{M(Muted)}>ATRIBUTO</color>", 11f, TextC, TextAlignmentOptions.Left, 170f);
            Text(head, $"<color=#{M(Muted)}>PONTOS</color>", 11f, TextC, TextAlignmentOptions.Center, 60f);
            Text(head, "", 11f, TextC, TextAlignmentOptions.Left, 84f);
            Text(head, $"<color=#{M(Muted)}>ITENS</color>", 11f, TextC, TextAlignmentOptions.Center, 60f);
            Text(head, $"<color=#{M(Muted)}>EFEITO</color>", 11f, TextC, TextAlignmentOptions.Right);

            // The three computed bonuses and the current carry limit are passed to
            // MmoUI.ValueForPublic to render each attribute's effect value.
            prog.ComputeStats(player, out float dmgBonus, out float wBonus, out float sBonus);
            float maxCarry = player.GetMaxCarryWeight();
            // Indexed by the attribute's integer value, the same index used for prog.Spent.
            int[] fromItems = ItemBonuses.TotalEquipped(player);

            foreach (Attr ai in AttrInfo.All)
            {
                int i = (int)ai;
                Attr a = ai;
                RectTransform r = Row(_content, 34f, 8f);
                Text(r, "<b>" + AttrInfo.DisplayName(ai) + "</b>", 16f, TextC, TextAlignmentOptions.Left, 170f);
                Text(r, $"<b>{prog.Spent[i]}</b>", 18f, Gold, TextAlignmentOptions.Center, 60f);
                // + tries to spend one point, refreshes the HUD stats, then redraws keeping the
                // scroll position. The result of TrySpend is not shown.
                Button up = Btn(r, "+", () =>
                {
                    prog.TrySpend(a, player);
                    MmoUI.RefreshStats(player);
                    Rebuild(true);
                }, 38f, 28f, _upTemplate);
                up.interactable = freePts > 0;
                Button down = Btn(r, "-", () =>
                {
                    // A refused refund shows its reason in the centre of the screen. Stats are
                    // refreshed only on success, but the panel is redrawn either way.
                    if (!prog.TryRefund(a, player, out string why)) player.Message(MessageHud.MessageType.Center, why);
                    else MmoUI.RefreshStats(player);
                    Rebuild(true);
                }, 38f, 28f, _downTemplate);
                // - is enabled only when this attribute has points in it and respec is enabled in
                // config.
                down.interactable = prog.Spent[i] > 0 && ModConfig.RespecEnabled.Value;

                Text(r, fromItems[i] > 0 ? $"<color=#{M(Bonus)}>+{fromItems[i]}</color>" : $"<color=#{M(Muted)}>-</color>", 15f,
                    TextC, TextAlignmentOptions.Center, 60f);
                Text(r, $"<color=#{M(Muted)}>{AttrInfo.Effect(ai)}</color>  <b>{MmoUI.ValueForPublic(ai, dmgBonus, wBonus, sBonus, maxCarry)}</b>", 15f,
                    TextC, TextAlignmentOptions.Right);
            }

            // --- redistribuir tudo de uma vez (atributos e especialização)
            Space(_content, 8f);
            Separator(_content);
            Space(_content, 6f);
            bool canRespec = PlayerProgress.CanRespec(player, out string respecReason);
            // One button resets everything. On success it also resets specialization points, if
            // the feature is on, and confirms on screen. On failure it shows the reason.
            Button respec = Btn(_content, "Redistribuir todos os pontos", () =>
            {
                if (prog.RespecAll(player, out string why))
                {
                    spec?.Reset(player, out _);
                    MmoUI.RefreshStats(player);
                    player.Message(MessageHud.MessageType.Center, "Pontos redistribuidos");
                }
                else player.Message(MessageHud.MessageType.Center, why);
                Rebuild(true);
            }, 640f, 30f);
            // Enabled only if respec is on, something is spent in attributes or specialization,
            // and CanRespec allows it now.
            respec.interactable = ModConfig.RespecEnabled.Value && (prog.SpentPoints > 0 || (spec != null && spec.SpentTotal > 0)) && canRespec;
            // The CanRespec reason is shown only when respec is on but currently blocked, so
            // players can see why the button is greyed out.
            if (!canRespec && ModConfig.RespecEnabled.Value)
            {
                Text(_content, $"<i><color=#{M(Muted)}>{respecReason}</color></i>", 12f, TextC);
            }

            // --- Sistema de reputação (PK): karma e o estado em palavras.
            if (ModConfig.PvpEnabled.Value)
            {
                float karma = Pvp.Karma.Local(player);
                // Karma is shown with one decimal and turns red at or above the wanted threshold.
                // For example, with a threshold of 10, 9.9 stays muted and 10.0 is red.
                Text(_content, $"<color=#{(karma >= ModConfig.WantedThreshold.Value ? "E04A3A" : M(Muted))}>Karma {karma:0.0} · {Pvp.Karma.StatusName(karma)}</color>", 12f, TextC);
            }

            // --- Títulos
            Space(_content, 8f);
            Separator(_content);
            Space(_content, 6f);
            List<Titles.Def> earned = Titles.Earned(player);
            string activeId = Titles.ActiveId(player);
            Text(_content, $"<b>Titulos</b>  <size=12><color=#{M(Muted)}>{earned.Count}/{Titles.Defs.Length} · clique para usar como titulo ativo</color></size>", 16f, TextC);
            Dictionary<string, long> st = Titles.Stats(player);
            foreach (Titles.Def d in Titles.Defs)
            {
                // Each title's progress value is computed from the player's stat dictionary and
                // level. The title counts as earned once that value reaches its goal.
                long value = d.Value(st, prog.Level);
                bool done = value >= d.Goal;
                bool active = d.Id == activeId;
                Titles.Def d2 = d;
                RectTransform tr = Row(_content, 30f, 8f);
                // The active title gets a star. Clicking it again sets the active id to "", while
                // clicking another title makes that one active. Titles not yet earned stay
                // disabled.
                Button btn = Btn(tr, (active ? "★ " : "") + d.Name, () =>
                {
                    Titles.SetActive(player, active ? "" : d2.Id);
                    Rebuild(true);
                }, 240f, 26f);
                btn.interactable = done;
                // The shown progress is capped at the goal, so 150 toward a goal of 100 reads
                // "100/100".
                Text(tr, $"<color=#{M(done ? Gold : Muted)}>{Math.Min(value, d.Goal)}/{d.Goal} {d.How}</color>", 13f, TextC);
            }
        }

        // ------------------------------------------------------------------
        // Aba ESPECIALIZAÇÕES (armas + escudo)
        // ------------------------------------------------------------------

        private static void BuildSpecialization(Player player, PlayerProgress prog, Specialization spec)
        {
            // With the specialization feature off, spec is null and the tab stays empty below the
            // header rows.
            if (spec == null) return;
            int avail = spec.Available(player);
            int total = Specialization.TotalPointsFor(prog.Level);
            int every = ModConfig.SpecLevelsPerPoint.Value;
            // The next point's level is the next multiple of the interval. With every = 5, level
            // 12 gives (2+1)×5 = 15 and level 15 gives 20. The hint is hidden once that level is
            // past the maximum.
            int nextAt = (prog.Level / every + 1) * every;
            Text(_content, $"<b>Especializacao</b>  <size=12><color=#{M(Muted)}>{avail} de {total} ponto(s) · 1 a cada {every} levels · +{ModConfig.SpecSkillPerPoint.Value:0} na skill por ponto" +
                (nextAt <= ModConfig.MaxLevel.Value ? $" · proximo no level {nextAt}" : "") + "</color></size>", 15f, TextC);
            Space(_content, 4f);

            Skills skills = player.GetSkills();
            foreach (Skills.SkillType st in Specialization.Allowed)
            {
                Skills.SkillType skill = st;
                float trained = skills.GetSkill(st).m_level;
                float bonus = spec.BonusFor(st);
                // The effective level is trained plus bonus, capped at 100. Trained 92 with a +10
                // bonus shows "= 100", and the + button disables because more points would add
                // nothing.
                float eff = Mathf.Min(100f, trained + bonus);
                RectTransform row = Row(_content, 30f, 8f);
                Text(row, Specialization.Name(st), 15f, TextC, TextAlignmentOptions.Left, 190f);
                Text(row, $"<color=#{M(Muted)}>treinado {trained:0}</color>" +
                    (bonus > 0f ? $"  <color=#{M(Bonus)}>+{bonus:0}</color>" : "") +
                    $"  <color=#{M(Gold)}>= {eff:0}</color>", 14f, TextC, TextAlignmentOptions.Left, 260f);
                int pts = spec.PointsIn(st);
                Text(row, pts > 0 ? $"<color=#{M(Muted)}>{pts} pt</color>" : "", 13f, TextC, TextAlignmentOptions.Right);
                Button up = Btn(row, "+", () =>
                {
                    // A refused spend shows its reason. The panel is redrawn either way so the
                    // points and buttons update.
                    if (!spec.Spend(player, skill, out string why)) player.Message(MessageHud.MessageType.Center, why);
                    Rebuild(true);
                }, 38f, 28f, _upTemplate);
                up.interactable = avail > 0 && eff < 100f;
                Button down = Btn(row, "-", () =>
                {
                    if (!spec.Refund(player, skill, out string why)) player.Message(MessageHud.MessageType.Center, why);
                    Rebuild(true);
                }, 38f, 28f, _downTemplate);
                // Removing a point needs at least one point in this skill and respec enabled in
                // config.
                down.interactable = pts > 0 && ModConfig.RespecEnabled.Value;
            }
            Space(_content, 6f);
            Text(_content, $"<color=#{M(Muted)}>O bonus entra no calculo de dano, bloqueio e stamina como nivel de skill. " +
                "A tela de habilidades do jogo mostra so o treinado.</color>", 12f, TextC);
        }

        // ------------------------------------------------------------------
        // Aba GRUPO
        // ------------------------------------------------------------------

        private static void BuildGroup(Player player)
        {
            // The header shows the member count and the shared-XP radius while in a group,
            // otherwise "sem grupo".
            Text(_content, "<b>Grupo</b>  <size=12><color=#" + M(Muted) + ">" +
                (Social.Group.InGroup ? $"{Social.Group.Members.Count} membro(s) · XP compartilhado a ate {ModConfig.XpNearbyRadius.Value:0} m" : "sem grupo") + "</color></size>", 16f, TextC);
            Space(_content, 4f);

            // Pending group invites come first, each with accept and decline buttons that redraw
            // after acting. The loop runs over a copy of the list.
            foreach (Social.Group.Invite inv in new List<Social.Group.Invite>(Social.Group.Invites))
            {
                RectTransform row = Row(_content, 30f, 8f);
                Text(row, "Convite de <b>" + inv.FromName + "</b>", 14f, TextC, TextAlignmentOptions.Left, 320f);
                Btn(row, "Aceitar", () => { Social.Group.Accept(inv); Rebuild(true); }, 100f, 26f);
                Btn(row, "Recusar", () => { Social.Group.Decline(inv); Rebuild(true); }, 100f, 26f);
            }

            if (Social.Group.InGroup)
            {
                // Member rows show a star for the leader, "(voce)" for the local player, and live
                // health when the member's Player can be found. Otherwise they show "longe".
                foreach (Social.Group.Member m in new List<Social.Group.Member>(Social.Group.Members))
                {
                    var mm = m;
                    RectTransform row = Row(_content, 30f, 8f);
                    string star = m.Uid == Social.Group.LeaderUid ? "★ " : "";
                    string me = m.Uid == Social.Group.MyUid ? " <color=#" + M(Muted) + ">(voce)</color>" : "";
                    Player online = Social.Group.FindPlayer(m.Uid);
                    string hp = online != null ? $" <color=#{M(Good)}>{online.GetHealth():0}/{online.GetMaxHealth():0}</color>" : " <color=#" + M(Muted) + ">longe</color>";
                    Text(row, star + m.Name + me + hp, 15f, TextC);
                    // Only the leader gets a remove button, and never on their own row.
                    if (Social.Group.IsLeader && m.Uid != Social.Group.MyUid)
                    {
                        Btn(row, "Remover", () => { Social.Group.Kick(mm); Rebuild(true); }, 100f, 26f);
                    }
                }
                RectTransform leave = Row(_content, 30f, 8f);
                // The same Leave call is labelled "disband" for the leader and "leave" for the
                // others.
                Btn(leave, Social.Group.IsLeader ? "Desfazer grupo" : "Sair do grupo", () =>
                {
                    Social.Group.Leave();
                    Rebuild(true);
                }, 170f, 26f);
                Space(_content, 6f);
            }

            List<Player> near = Social.Group.Invitable();
            Text(_content, $"<b>Convidar</b>  <size=12><color=#{M(Muted)}>jogadores a ate {ModConfig.GroupInviteRange.Value:0} m</color></size>", 15f, TextC);
            if (near.Count == 0)
            {
                Text(_content, $"<color=#{M(Muted)}>Ninguem por perto.</color>", 13f, TextC);
            }
            foreach (Player p in near)
            {
                Player pp = p;
                RectTransform row = Row(_content, 30f, 8f);
                // The distance shown is the straight-line distance to the local player, rounded to
                // whole metres.
                Text(row, $"{p.GetPlayerName()}  <color=#{M(Muted)}>{Vector3.Distance(p.transform.position, player.transform.position):0} m</color>", 15f, TextC);
                Button inv = Btn(row, "Convidar", () =>
                {
                    // A non-null result from SendInvite is a reason string and is shown at the top
                    // left. The redraw happens whether or not it succeeded.
                    string why = Social.Group.SendInvite(pp);
                    if (why != null) player.Message(MessageHud.MessageType.TopLeft, why);
                    Rebuild(true);
                }, 110f, 26f);
                // Inviting is enabled when the player is not in a group or leads it.
                inv.interactable = !Social.Group.InGroup || Social.Group.IsLeader;
            }
        }

        // ------------------------------------------------------------------
        // Aba CLÃ
        // ------------------------------------------------------------------

        private sealed class TextReceiverCb : TextReceiver
        {
            /// <summary>
            /// Adapter handed to TextInput.RequestText. GetText supplies the starting text, with
            /// null shown as "", and SetText passes the typed result to the callback.
            /// </summary>
            private readonly string _init;
            private readonly System.Action<string> _cb;
            public TextReceiverCb(string init, System.Action<string> cb) { _init = init; _cb = cb; }
            public string GetText() => _init ?? "";
            public void SetText(string text) => _cb?.Invoke(text);
        }

        private static void BuildClan(Player player)
        {
            Social.Clan.Info me = Social.Clan.Mine;
            string msg = Social.Clan.LastMessage;

            // Without a clan, the tab shows the explanation, any clan invites, and the founding
            // form, then returns early.
            if (me == null)
            {
                Text(_content, $"Um cla e <b>permanente</b>: nome e tag ao lado do nome de todos os membros, cofre de ouro e chat com <b>/c</b>. " +
                    $"Membros do mesmo cla nao se ferem. Ate {ModConfig.ClanMaxMembers.Value} membros.", 13f, TextC);
                Space(_content, 6f);

                if (Social.Clan.Invites.Count > 0)
                {
                    Text(_content, "<b>Convites</b>", 15f, TextC);
                    foreach (Social.Clan.Invite inv in new List<Social.Clan.Invite>(Social.Clan.Invites))
                    {
                        var i = inv;
                        RectTransform row = Row(_content, 30f, 8f);
                        Text(row, inv.FromName + " convidou voce para <b>" + inv.ClanName + "</b>", 14f, TextC);
                        Btn(row, "Aceitar", () => { Social.Clan.Accept(i); Rebuild(true); }, 100f, 26f);
                        // Declining only removes the invite from the local list. No other call is
                        // made.
                        Btn(row, "Recusar", () => { Social.Clan.Invites.Remove(i); Rebuild(true); }, 100f, 26f);
                    }
                    Space(_content, 6f);
                }

                Text(_content, "<b>Fundar um cla</b>", 15f, TextC);
                RectTransform fields = Row(_content, 32f, 8f);
                // Each field button opens the on-screen keyboard with the current draft. The
                // result is trimmed (the tag is also uppercased) and stored, then ReopenSoon
                // brings the panel back on the clan tab. When TextInput.instance is null the click
                // does nothing.
                Btn(fields, string.IsNullOrEmpty(_clanName) ? "Nome do cla..." : "Nome: " + _clanName, () =>
                {
                    TextInput.instance?.RequestText(new TextReceiverCb(_clanName, (string t) =>
                    {
                        _clanName = t?.Trim();
                        ReopenSoon();
                    }), "Nome do cla", Mathf.Clamp(ModConfig.ClanNameMax.Value, 3, 32));
                }, 360f, 28f);
                Btn(fields, string.IsNullOrEmpty(_clanTag) ? "Tag..." : "Tag: " + _clanTag, () =>
                {
                    TextInput.instance?.RequestText(new TextReceiverCb(_clanTag, (string t) =>
                    {
                        _clanTag = t?.Trim().ToUpperInvariant();
                        ReopenSoon();
                    }), "Tag do cla (2-4 letras)", Mathf.Clamp(ModConfig.ClanTagMax.Value, 2, 6));
                }, 160f, 28f);
                // The found button is enabled only when both drafts pass validation. Its label
                // includes the name and tag only when each is valid.
                bool ok = Social.Clan.ValidName(_clanName, out string nameWhy);
                bool okTag = Social.Clan.ValidTag(_clanTag, out string tagWhy);
                Button found = Btn(_content, $"Fundar {(ok ? _clanName : "")} {(okTag ? "[" + _clanTag + "]" : "")}", () =>
                {
                    Social.Clan.Create(_clanName, _clanTag);
                    Rebuild(true);
                }, 640f, 30f);
                found.interactable = ok && okTag;
                // Validation reasons appear only for fields that have text, so an untouched form
                // shows no errors.
                if (!string.IsNullOrEmpty(_clanName) && !ok) Text(_content, $"<color=#{M(Muted)}>{nameWhy}</color>", 12f, TextC);
                if (!string.IsNullOrEmpty(_clanTag) && !okTag) Text(_content, $"<color=#{M(Muted)}>{tagWhy}</color>", 12f, TextC);
                if (!string.IsNullOrEmpty(msg)) Text(_content, $"<color=#{M(Gold)}>{msg}</color>", 12f, TextC);
                return;
            }

            long uid = Social.Clan.MyUid;
            // Leader status decides whether withdraw, kick and invite controls appear.
            bool leader = me.IsLeader(uid);

            // --- identidade + cofre
            Text(_content, $"<b>{me.Name}</b> <color=#{M(Gold)}>[{me.Tag}]</color>", 20f, TextC);
            Text(_content, $"Fundado no dia {me.CreatedDay} · {me.Members.Count} membro(s)", 13f, TextC);
            Text(_content, $"Cofre: <b>{me.Bank}</b> moedas", 15f, TextC);

            RectTransform dep = Row(_content, 30f, 8f);
            Text(dep, "Depositar:", 13f, TextC, TextAlignmentOptions.Left, 100f);
            // Deposit buttons are shown to every member, and amounts are not checked here.
            foreach (int amt in new[] { 50, 200, 1000 })
            {
                int a = amt;
                Btn(dep, $"+{amt}", () => { Social.Clan.Deposit(a); Rebuild(true); }, 90f, 26f);
            }
            if (leader)
            {
                RectTransform wd = Row(_content, 30f, 8f);
                Text(wd, "Sacar:", 13f, TextC, TextAlignmentOptions.Left, 100f);
                foreach (int amt in new[] { 50, 200, 1000 })
                {
                    int a = amt;
                    Button b = Btn(wd, $"-{amt}", () => { Social.Clan.Withdraw(a); Rebuild(true); }, 90f, 26f);
                    // A withdraw button is enabled only when the vault holds at least that amount.
                    // With 150 in the vault, -50 is enabled and -200 and -1000 are disabled.
                    b.interactable = me.Bank >= amt;
                }
            }
            if (!string.IsNullOrEmpty(msg)) Text(_content, $"<color=#{M(Muted)}>{msg}</color>", 12f, TextC);

            // --- membros
            Space(_content, 6f);
            Separator(_content);
            Space(_content, 4f);
            Text(_content, $"<b>Membros</b>  <size=12><color=#{M(Muted)}>{me.Members.Count}/{ModConfig.ClanMaxMembers.Value}</color></size>", 15f, TextC);
            // Each member row has a green or muted dot for online status, a leader marker and
            // "(voce)" for the local player. The leader gets a kick button on every row but their
            // own.
            foreach ((long m, string nm) in me.Members)
            {
                var mm = (m, nm);
                RectTransform row = Row(_content, 28f, 8f);
                bool online = Social.Clan.IsOnline(m);
                string lead = m == me.LeaderUid ? $" <color=#{M(Gold)}>(lider)</color>" : "";
                Text(row, $"<color=#{M(online ? Good : Muted)}>●</color> " + nm + lead + (m == uid ? " (voce)" : ""), 14f, TextC);
                if (leader && m != uid)
                {
                    Btn(row, "Expulsar", () => { Social.Clan.Kick(mm.m); Rebuild(true); }, 100f, 24f);
                }
            }

            // --- convidar
            if (leader)
            {
                Space(_content, 4f);
                List<Player> near = Social.Clan.Invitable();
                Text(_content, $"<b>Convidar</b>  <size=12><color=#{M(Muted)}>jogadores a ate {ModConfig.GroupInviteRange.Value:0} m</color></size>", 15f, TextC);
                if (near.Count == 0) Text(_content, $"<color=#{M(Muted)}>Ninguem por perto.</color>", 13f, TextC);
                foreach (Player p in near)
                {
                    Player pp = p;
                    RectTransform row = Row(_content, 28f, 8f);
                    Text(row, p.GetPlayerName(), 14f, TextC);
                    Btn(row, "Convidar", () => { Social.Clan.SendInvite(pp); Rebuild(true); }, 100f, 24f);
                }
            }

            // --- sair
            Space(_content, 8f);
            Text(_content, $"<color=#{M(Muted)}>Chat do cla: digite <b>/c mensagem</b> no chat. " +
                (leader ? "Se o lider sair, a lideranca passa ao membro mais antigo." : "") + "</color>", 12f, TextC);
            Space(_content, 4f);
            // Leaving takes two clicks. The first sets _clanConfirmLeave and relabels the button,
            // and the second calls Leave and clears the flag. The flag is in the signature, so the
            // redraw shows the new label.
            Btn(Row(_content, 30f, 8f), _clanConfirmLeave ? "CONFIRMAR: sair do cla" : "Sair do cla", () =>
            {
                if (!_clanConfirmLeave) { _clanConfirmLeave = true; }
                else { Social.Clan.Leave(); _clanConfirmLeave = false; }
                Rebuild(true);
            }, 220f, 26f);
        }
    }
}
