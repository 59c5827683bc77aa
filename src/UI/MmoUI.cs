/*
 * Draws the character panel with Unity IMGUI and handles the key that opens it. Each frame, Update
 * decides whether the panel is open. With the UnityUiPanel option on, it toggles a
 * CharacterDialog; otherwise it flips the static PanelOpen flag. OnGUI then draws only in the
 * IMGUI mode: it applies a lazily built skin and a resolution scale, then draws a single window
 * through DrawPanel. DrawPanel shows level, XP, karma and title, builds a tab bar from the enabled
 * features, and passes the scrolled body to the attribute, specialization, group or clan drawer.
 * The colors, textures and skin are static and built once, then shared by every draw.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Config;
using ValheimMMO.Pvp;
using ValheimMMO.Progression;
using ValheimMMO.Social;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The MMO panel: IMGUI (OnGUI) with a custom GUISkin (Norse font when one is loaded,
    /// dark background with a gold border).
    /// </summary>
    public class MmoUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; if more than one instance awakes, the most recent one is kept.
        /// </summary>
        internal static MmoUI Instance;
        /// <summary>
        /// True when the panel was opened explicitly. Update flips it, the Fechar button clears it,
        /// and it is forced false when the local player is gone or, in dialog mode, when
        /// CharacterDialog is closed. The inventory-attached view shows only while this is false.
        /// </summary>
        internal static bool PanelOpen;
        private int _tab; // 0 = atributos, 1 = especializacao, 3 = grupo, 4 = cla
        /// <summary>
        /// Scroll position of the tab body; reset to the top whenever a different tab is picked.
        /// </summary>
        private Vector2 _scroll;
        private Vector2 _equipScroll;
        /// <summary>
        /// Receives the failure reason from RespecAll or TryRefund so it can be shown as a center
        /// message.
        /// </summary>
        private string _respecReason;
        /// <summary>
        /// Position of the floating window in scaled logical units. Height 0 lets GUILayout.Window
        /// size it to its content, and OnGUI stores the returned rect, so a dragged position
        /// persists between frames.
        /// </summary>
        private Rect _window = new Rect(700f, 40f, 470f, 0f);
        private bool _showEquipList = true;
        private const float PanelWidth = 470f;

        // ---- cores (preto translucido com borda dourada) ----
        private static readonly Color BgColor = new Color(0.075f, 0.060f, 0.045f, 0.94f);
        /// <summary>
        /// Gold edge baked into the window and button textures, and also used for the XP bar frame,
        /// separators and scrollbar thumb.
        /// </summary>
        private static readonly Color BorderColor = new Color(0.72f, 0.58f, 0.30f, 1f);
        private static readonly Color TextColor = new Color(0.92f, 0.86f, 0.70f, 1f);
        private static readonly Color GoldColor = new Color(0.95f, 0.78f, 0.40f, 1f);
        private static readonly Color MutedColor = new Color(0.65f, 0.60f, 0.50f, 1f);
        private static readonly Color ItemBonusColor = new Color(1.00f, 0.62f, 0.20f, 1f);
        private static readonly Color ButtonColor = new Color(0.22f, 0.17f, 0.11f, 1f);
        private static readonly Color ButtonHover = new Color(0.32f, 0.25f, 0.15f, 1f);
        /// <summary>
        /// Tint for the unfilled part of the XP bar, drawn over the white texture.
        /// </summary>
        private static readonly Color BarBg = new Color(0f, 0f, 0f, 0.6f);
        private static readonly Color XpFill = new Color(0.42f, 0.55f, 0.95f, 1f);

        /// <summary>
        /// Hex digits without a leading '#', since ToHtmlStringRGB returns RRGGBB, so every
        /// rich-text color tag below prepends '#'. The string is recomputed on each access.
        /// </summary>
        private static string Gold => ColorUtility.ToHtmlStringRGB(GoldColor);
        private static string Muted => ColorUtility.ToHtmlStringRGB(MutedColor);
        private static string Bonus => ColorUtility.ToHtmlStringRGB(ItemBonusColor);
        /// <summary>
        /// Built once on first use by Skin and then reused for every later draw.
        /// </summary>
        private static GUISkin _skin;
        private static Texture2D _white;
        private static Font _norse;
        /// <summary>
        /// Set on the first NorseFont read, so the font search runs only once, even when it finds
        /// nothing.
        /// </summary>
        private static bool _fontSearched;

        /// <summary>
        /// Lazily created 1x1 white texture. Tinting it with GUI.color is how the XP bar, its frame
        /// and the separator are painted in any color.
        /// </summary>
        private static Texture2D White { get { if (_white == null) _white = Solid(Color.white); return _white; } }

        /// <summary>
        /// Makes a 1x1 texture of one color. HideAndDontSave keeps it out of the hierarchy, scene
        /// saves and unused-asset unloading, so textures held by the cached skin stay valid.
        /// </summary>
        private static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c); t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// Makes a square texture whose outer thickness pixels are border and the rest fill. With
        /// size 12 and thickness 2, pixels with x or y in 0..1 or 10..11 are border, leaving an 8x8
        /// fill center. The skin pairs it with a GUIStyle.border so the edge stays crisp when the
        /// texture is stretched.
        /// </summary>
        private static Texture2D Bordered(Color fill, Color border, int size = 12, int thickness = 2)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    bool edge = x < thickness || y < thickness || x >= size - thickness || y >= size - thickness;
                    t.SetPixel(x, y, edge ? border : fill);
                }
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// Looks through every loaded Font asset, including ones not placed in a scene, for the
        /// first whose name contains "norse" in any letter case. It returns null when nothing
        /// matches or the search throws, and the styles then keep the base skin's font.
        /// </summary>
        private static Font NorseFont
        {
            get
            {
                if (_fontSearched) return _norse;
                // Marked before searching, so an exception or a miss is not retried on every
                // frame.
                _fontSearched = true;
                try
                {
                    var fonts = Resources.FindObjectsOfTypeAll<Font>();
                    foreach (var f in fonts)
                    {
                        if (f != null && f.name.IndexOf("norse", StringComparison.OrdinalIgnoreCase) >= 0)
                        { _norse = f; break; }
                    }
                }
                catch { }
                return _norse;
            }
        }

        // Acesso do CharacterDialog, no mesmo estilo do painel.
        internal static Texture2D WhiteTex { get { return White; } }
        internal static Color GoldC { get { return GoldColor; } }
        internal static Color MutedC { get { return MutedColor; } }
        internal static Color BorderC { get { return BorderColor; } }
        internal static Color BonusC { get { return ItemBonusColor; } }

        /// <summary>
        /// Builds the custom skin on the first read by cloning styles from the current GUI.skin.
        /// Unity only allows that inside an OnGUI pass, so the first read has to come from OnGUI.
        /// The window, label, button, scroll view and vertical scrollbar styles are replaced. The
        /// result is cached, so a Norse font loaded later is not picked up.
        /// </summary>
        internal static GUISkin Skin
        {
            get
            {
                if (_skin != null) return _skin;
                // A fresh skin object; HideAndDontSave keeps it alive across scene changes, like
                // the textures it holds.
                var s = ScriptableObject.CreateInstance<GUISkin>();
                s.hideFlags = HideFlags.HideAndDontSave;
                var baseSkin = GUI.skin;
                var norse = NorseFont;

                // The 28-unit top padding leaves room for the centered title above the window
                // content.
                s.window = new GUIStyle(baseSkin.window)
                {
                    padding = new RectOffset(16, 16, 28, 14),
                    fontSize = 16,
                    alignment = TextAnchor.UpperCenter
                };
                // fundo da janela com borda dourada
                var winTex = Bordered(BgColor, BorderColor, 12, 2);
                s.window.normal.background = winTex;
                s.window.onNormal.background = winTex;
                s.window.normal.textColor = GoldColor;
                s.window.onNormal.textColor = GoldColor;

                // The 3-pixel nine-slice border covers the 2-pixel gold edge of the 12x12 texture
                // plus one fill pixel. Resizing the window therefore only stretches the interior.
                s.window.border = new RectOffset(3, 3, 3, 3);
                if (norse != null) s.window.font = norse;

                // richText is required because all panel text is built with size, color and bold
                // tags.
                s.label = new GUIStyle(baseSkin.label) { fontSize = 14, richText = true };
                s.label.normal.textColor = TextColor;
                if (norse != null) s.label.font = norse;

                // GUILayout.Toolbar draws with the skin's button style by default, so the tab bar
                // uses these same textures.
                s.button = new GUIStyle(baseSkin.button) { fontSize = 14, richText = true };
                // Normal uses a 1-pixel border-colored edge, matched by the 2-pixel style border
                // below. Hover and active share a lighter fill with a gold edge.
                s.button.normal.background = Bordered(ButtonColor, BorderColor, 12, 1);
                s.button.hover.background = Bordered(ButtonHover, GoldColor, 12, 1);
                s.button.active.background = Bordered(ButtonHover, GoldColor, 12, 1);
                s.button.normal.textColor = TextColor;
                s.button.hover.textColor = GoldColor;
                s.button.active.textColor = GoldColor;
                s.button.border = new RectOffset(2, 2, 2, 2);
                if (norse != null) s.button.font = norse;

                s.scrollView = new GUIStyle(baseSkin.scrollView);
                s.verticalScrollbar = new GUIStyle(baseSkin.verticalScrollbar);
                s.verticalScrollbarThumb = new GUIStyle(baseSkin.verticalScrollbarThumb);
                // Only the thumb is recolored; the scrollbar track keeps the base skin's look.
                s.verticalScrollbarThumb.normal.background = Solid(BorderColor);

                _skin = s;
                return _skin;
            }
        }

        /// <summary>
        /// Only registers the instance; the skin and textures need no setup here because they are
        /// built lazily.
        /// </summary>
        private void Awake() { Instance = this; }

        // ---------------------------------------------------------------- cla

        private string _clanName, _clanTag;
        private int _clanStep; // 1 digitando o nome, 2 digitando a tag
        /// <summary>
        /// Arms the two-click leave button; it stays armed until the second click, even across tab
        /// switches.
        /// </summary>
        private bool _clanConfirmLeave;

        /// <summary>
        /// Has two layouts. Without a clan, it lists pending invites and a form to found one. In a
        /// clan, it shows the bank, the members and, for the leader, withdrawal, kick and invite
        /// controls. Clan.LastMessage is printed in both layouts.
        /// </summary>
        private void DrawClan(Player player)
        {
            var clan = Social.Clan.Mine;
            string msg = Social.Clan.LastMessage;

            if (clan == null)
            {
                GUILayout.Label("<size=12>Um cla e <b>permanente</b>: nome e tag ao lado do nome de todos os membros, cofre de ouro e chat com <b>/c</b>. Membros do mesmo cla nao se ferem. Ate " + ModConfig.ClanMaxMembers.Value + " membros.</size>");
                GUILayout.Space(8f);

                if (Social.Clan.Invites.Count > 0)
                {
                    GUILayout.Label("<b>Convites</b>");
                    // Loops over a copy because Accept and the Recusar button can change Invites
                    // during the loop.
                    foreach (var inv in Social.Clan.Invites.ToArray())
                    {
                        GUILayout.BeginHorizontal();
                        GUILayout.Label("<size=12>" + inv.FromName + " convidou voce para <b>" + inv.ClanName + "</b></size>");
                        if (GUILayout.Button("Aceitar", GUILayout.Width(90f), GUILayout.Height(22f))) Social.Clan.Accept(inv);
                        // Declining removes the invite from Clan.Invites directly.
                        if (GUILayout.Button("Recusar", GUILayout.Width(90f), GUILayout.Height(22f))) Social.Clan.Invites.Remove(inv);
                        GUILayout.EndHorizontal();
                    }
                    GUILayout.Space(8f);
                }

                GUILayout.Label("<b>Fundar um cla</b>");

                GUILayout.BeginHorizontal();
                // Each field is a button that opens the game's TextInput prompt instead of an
                // IMGUI text field. The button text shows the current value or a placeholder.
                if (GUILayout.Button(string.IsNullOrEmpty(_clanName) ? "Nome do cla..." : "Nome: " + _clanName, GUILayout.Height(24f)))
                {
                    _clanStep = 1;
                    // The callback trims the reply, and a null reply leaves the name null through
                    // the ?. chain. The prompt's maximum length is ClanNameMax clamped to 3..32,
                    // so a config of 50 asks for at most 32 characters. Nothing opens when
                    // TextInput.instance is null.
                    TextInput.instance?.RequestText(new ClanTextReceiver(_clanName, t => { _clanName = t?.Trim(); _clanStep = 0; }), "Nome do cla", Mathf.Clamp(ModConfig.ClanNameMax.Value, 3, 32));
                }
                if (GUILayout.Button(string.IsNullOrEmpty(_clanTag) ? "Tag..." : "Tag: " + _clanTag, GUILayout.Width(110f), GUILayout.Height(24f)))
                {
                    _clanStep = 2;
                    // The tag is trimmed and upper-cased, so "abc " becomes "ABC". Its prompt
                    // length is ClanTagMax clamped to 2..6.
                    TextInput.instance?.RequestText(new ClanTextReceiver(_clanTag, t => { _clanTag = t?.Trim().ToUpperInvariant(); _clanStep = 0; }), "Tag do cla (2-4 letras)", Mathf.Clamp(ModConfig.ClanTagMax.Value, 2, 6));
                }
                GUILayout.EndHorizontal();

                // Validation runs every frame on the current strings, so Fundar enables as soon as
                // both values pass.
                bool nameOk = Social.Clan.ValidName(_clanName, out var nameErr);
                bool tagOk = Social.Clan.ValidTag(_clanTag, out var tagErr);
                GUI.enabled = nameOk && tagOk;
                // The label includes only the parts that passed validation, e.g. "Fundar Lobos
                // [LOB]", or just "Fundar" followed by spaces while both are invalid.
                if (GUILayout.Button("Fundar " + (nameOk ? _clanName : "") + " " + (tagOk ? "[" + _clanTag + "]" : ""), GUILayout.Height(26f)))
                {
                    Social.Clan.Create(_clanName, _clanTag);
                }
                // GUI.enabled is global IMGUI state, so it is restored before anything else is
                // drawn.
                GUI.enabled = true;

                // Errors are shown only for fields that already hold text, so an untouched form
                // shows no complaints.
                if (!string.IsNullOrEmpty(_clanName) && !nameOk) GUILayout.Label("<size=11><color=#" + Muted + ">" + nameErr + "</color></size>");
                if (!string.IsNullOrEmpty(_clanTag) && !tagOk) GUILayout.Label("<size=11><color=#" + Muted + ">" + tagErr + "</color></size>");

                if (!string.IsNullOrEmpty(msg)) GUILayout.Label("<size=11><color=#" + Gold + ">" + msg + "</color></size>");
                return;
            }

            long me = Social.Clan.MyUid;
            // leader gates withdrawal, kicking and inviting below.
            bool leader = clan.IsLeader(me);

            GUILayout.Label("<size=15><b>" + clan.Name + "</b> <color=#" + Gold + ">[" + clan.Tag + "]</color></size>");
            GUILayout.Label("<size=12>Fundado no dia " + clan.CreatedDay + " · " + clan.Members.Count + " membro(s)</size>");
            GUILayout.Label("<size=12>Cofre: <b>" + clan.Bank + "</b> moedas</size>");

            GUILayout.BeginHorizontal();
            GUILayout.Label("<size=12>Depositar:</size>", GUILayout.Width(80f));
            // Fixed deposit amounts of 50, 200 and 1000, passed straight to Clan.Deposit.
            foreach (var n in new[] { 50, 200, 1000 })
            {
                if (GUILayout.Button("+" + n, GUILayout.Width(64f), GUILayout.Height(22f))) Social.Clan.Deposit(n);
            }
            if (leader)
            {
                GUILayout.Space(12f);
                GUILayout.Label("<size=12>Sacar:</size>", GUILayout.Width(50f));
                foreach (var n in new[] { 50, 200, 1000 })
                {
                    // Each withdraw button is disabled when the bank holds less than its amount;
                    // with 300 in the bank, only -50 and -200 can be clicked.
                    GUI.enabled = clan.Bank >= n;
                    if (GUILayout.Button("-" + n, GUILayout.Width(64f), GUILayout.Height(22f))) Social.Clan.Withdraw(n);
                    GUI.enabled = true;
                }
            }
            GUILayout.EndHorizontal();

            if (!string.IsNullOrEmpty(msg)) GUILayout.Label("<size=11><color=#" + Muted + ">" + msg + "</color></size>");

            GUILayout.Space(8f);
            Separator();
            GUILayout.Space(6f);

            GUILayout.Label("<b>Membros</b>  <size=12><color=#" + Muted + ">" + clan.Members.Count + "/" + ModConfig.ClanMaxMembers.Value + "</color></size>");
            // Members yields (uid, name) pairs. The dot is green for members that Clan.IsOnline
            // reports and muted otherwise.
            foreach (var (uid, name) in clan.Members)
            {
                GUILayout.BeginHorizontal(GUILayout.Height(22f));
                bool on = Social.Clan.IsOnline(uid);
                string role = uid == clan.LeaderUid ? " <color=#" + Gold + ">(lider)</color>" : "";
                GUILayout.Label("<size=12><color=#" + (on ? "9FE29F" : Muted) + ">●</color> " + name + role + (uid == me ? " (voce)" : "") + "</size>");
                // The short-circuit means the Expulsar button is created only for the leader and
                // never on the leader's own row.
                if (leader && uid != me && GUILayout.Button("Expulsar", GUILayout.Width(90f), GUILayout.Height(20f))) Social.Clan.Kick(uid);
                GUILayout.EndHorizontal();
            }

            if (leader)
            {
                GUILayout.Space(6f);
                // Candidates come from Clan.Invitable. The range shown is GroupInviteRange, the
                // same value the group tab shows.
                var candidates = Social.Clan.Invitable();
                GUILayout.Label("<b>Convidar</b>  <size=12><color=#" + Muted + ">jogadores a ate " + ModConfig.GroupInviteRange.Value.ToString("0") + " m</color></size>");
                if (candidates.Count == 0) GUILayout.Label("<size=12><color=#" + Muted + ">Ninguem por perto.</color></size>");
                foreach (var pl in candidates)
                {
                    GUILayout.BeginHorizontal(GUILayout.Height(22f));
                    GUILayout.Label("<size=12>" + pl.GetPlayerName() + "</size>");
                    if (GUILayout.Button("Convidar", GUILayout.Width(90f), GUILayout.Height(20f))) Social.Clan.SendInvite(pl);
                    GUILayout.EndHorizontal();
                }
            }

            GUILayout.Space(10f);
            GUILayout.Label("<size=11><color=#" + Muted + ">Chat do cla: digite <b>/c mensagem</b> no chat. " + (leader ? "Se o lider sair, a lideranca passa ao membro mais antigo." : "") + "</color></size>");
            GUILayout.Space(4f);
            // Leaving takes two clicks: the first only switches the label to the confirm text, and
            // the second calls Clan.Leave and disarms.
            if (GUILayout.Button(_clanConfirmLeave ? "CONFIRMAR: sair do cla" : "Sair do cla", GUILayout.Height(24f)))
            {
                if (!_clanConfirmLeave) { _clanConfirmLeave = true; }
                else { Social.Clan.Leave(); _clanConfirmLeave = false; }
            }
        }

        /// <summary>
        /// The inventory-attached view appears only while the option is on, the inventory is open
        /// and the panel was not opened explicitly, so the two views never show together.
        /// </summary>
        private static bool AttachedToInventory =>
            ModConfig.PanelOpensWithInventory.Value && InventoryGui.IsVisible() && !PanelOpen;

        /// <summary>
        /// OnGUI draws nothing unless this is true, and it is false whenever there is no local
        /// player.
        /// </summary>
        internal static bool Visible => Player.m_localPlayer != null && (PanelOpen || AttachedToInventory);

        /// <summary>
        /// Works in two modes. With UnityUiPanel on, the key toggles CharacterDialog and the method
        /// returns early, so the IMGUI flag is only kept in step. Otherwise the key flips
        /// PanelOpen.
        /// </summary>
        private void Update()
        {
            if (ModConfig.UnityUiPanel.Value)
            {
                // The key is ignored while chat has focus or the console, a text prompt or the
                // menu is open, so typing the key's letter there does not open the dialog.
                if (ModConfig.OpenPanelKey.Value.IsDown() && Player.m_localPlayer != null
                    && !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible()
                    && !TextInput.IsVisible() && !Menu.IsVisible())
                {
                    CharacterDialog.Toggle();
                }
                // PanelOpen follows the dialog only when it closes, which keeps
                // AttachedToInventory from treating the panel as still open.
                if (!CharacterDialog.IsOpen) PanelOpen = false;
                try { CharacterDialog.Tick(Time.deltaTime); }
                catch (Exception ex)
                {
                    // Um erro no painel de personagem NAO pode travar o input: registra e
                    // fecha os paineis.
                    Plugin.Log.LogError($"[UI] erro no painel de personagem; fechando para nao travar o input: {ex}");
                    CharacterDialog.Close();
                }
                return;
            }
            // CanShowUi also refuses while the inventory is open, so the key cannot open the
            // floating panel on top of the inventory-attached view.
            if (ModConfig.OpenPanelKey.Value.IsDown() && CanShowUi()) PanelOpen = !PanelOpen;
            // Drops the flag once the local player is gone, so the panel does not show again by
            // itself for the next player instance.
            if (PanelOpen && Player.m_localPlayer == null) PanelOpen = false;
        }

        /// <summary>
        /// Lets other classes format an attribute's current value the same way the attributes tab
        /// does.
        /// </summary>
        internal static string ValueForPublic(Attr attr, float hp, float stam, float eitr, float carry) => ValueFor(attr, hp, stam, eitr, carry);

        /// <summary>
        /// Returns false when there is no local player, when chat has focus, or while the console,
        /// a text prompt, the menu or the inventory is open.
        /// </summary>
        private static bool CanShowUi()
        {
            if (Player.m_localPlayer == null) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible()) return false;
            if (Menu.IsVisible() || InventoryGui.IsVisible()) return false;
            return true;
        }

        /// <summary>
        /// Draws only in IMGUI mode. The skin and matrix are saved first and restored at the end,
        /// so later OnGUI code is not drawn with this skin or scale.
        /// </summary>
        private void OnGUI()
        {
            if (ModConfig.UnityUiPanel.Value) return;
            if (!Visible) return;
            var prevSkin = GUI.skin;
            var prevMatrix = GUI.matrix;
            // Aplica a skin antes de desenhar a janela.
            GUI.skin = Skin;

            // Escala a UI com a resolucao.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.75f, 2.5f);
            // The scale is screen height over 1080, clamped to 0.75..2.5. A 1440-pixel screen
            // gives about 1.33; 720 pixels gives 0.67, which clamps to 0.75. All rects, including
            // _window, are in these logical units.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));

            if (AttachedToInventory)
            {
                // When attached, a fixed rect is rebuilt every frame and the returned rect is
                // dropped, so that view cannot be moved. The floating view keeps its dragged
                // position in _window.
                var rect = new Rect(700f, 420f, PanelWidth, 0f);
                // Both branches use the same window id from GetInstanceID, and only one of them
                // runs per frame.
                GUILayout.Window(GetInstanceID(), rect, DrawPanel, "PERSONAGEM", GUILayout.Width(PanelWidth));
            }
            else
            {
                _window = GUILayout.Window(GetInstanceID(), _window, DrawPanel, "PERSONAGEM", GUILayout.Width(PanelWidth));
            }

            GUI.matrix = prevMatrix;
            GUI.skin = prevSkin;
        }

        /// <summary>
        /// Window body callback. It draws the header, the tab bar, the selected tab inside a
        /// fixed-height scroll view and, in floating mode, the close button.
        /// </summary>
        private void DrawPanel(int id)
        {
            var player = Player.m_localPlayer;
            var prog = PlayerProgress.Get(player);
            // Without progress data the window is left empty.
            if (prog == null)
            {
                return;
            }
            // atCap hides the "/ max" suffix and makes the XP bar full.
            bool atCap = prog.Level >= ModConfig.MaxLevel.Value;

            // ---------------- cabecalho ----------------
            GUILayout.BeginHorizontal();
            // The faction tag prefixes the name only when factions are on and Mine is above 0.
            string lineTag = Factions.Factions.Enabled && Factions.Factions.Mine > 0 ? Factions.Factions.Tag(Factions.Factions.Mine) + " " : "";
            GUILayout.Label("<size=15>" + lineTag + player.GetPlayerName() + "</size>");
            GUILayout.FlexibleSpace();
            GUILayout.Label("<size=20><b><color=#" + Gold + ">Level " + prog.Level + "</color></b></size>" +
                (atCap ? "" : "<size=12><color=#" + Muted + "> / " + ModConfig.MaxLevel.Value + "</color></size>"));
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);

            DrawXpBar(prog, atCap);

            GUILayout.BeginHorizontal();
            if (ModConfig.PvpEnabled.Value)
            {
                float karma = Karma.Local(player);
                // The karma text turns red once karma reaches WantedThreshold and stays muted
                // below it.
                string karmaColor = karma >= ModConfig.WantedThreshold.Value ? "E04A3A" : Muted;
                GUILayout.Label("<size=12><color=#" + karmaColor + ">Karma " + karma.ToString("0.0")
                    + " · " + Karma.StatusName(karma) + "</color></size>");
            }
            GUILayout.FlexibleSpace();
            var earned = Titles.Earned(player);
            string cur = Titles.ActiveId(player);
            var curName = Titles.ActiveName(player) ?? "sem titulo";
            // The button cycles through earned titles; the small counter shows earned titles over
            // all definitions.
            if (GUILayout.Button("<size=12>Titulo: <color=#C9A6FF>" + curName + "</color> ▸</size>  <size=10><color=#" + Muted + ">" + earned.Count + "/" + Titles.Defs.Length + "</color></size>", GUILayout.Height(22f)))
            {
                if (earned.Count == 0)
                    player.Message(MessageHud.MessageType.Center, "Nenhum titulo ainda. Abates, bosses, missoes e cacadas desbloqueiam.", 0, null);
                else
                {
                    // Proximo titulo conquistado; depois do ultimo, fica sem titulo.
                    int idx = earned.FindIndex(d => d.Id == cur);
                    // With earned titles [A, B, C], active B gives C and active C gives "" (no
                    // title). An active id not among them gives idx -1, which the next line turns
                    // into A.
                    string next = idx + 1 >= earned.Count ? "" : earned[idx + 1].Id;
                    if (idx < 0) next = earned[0].Id;
                    Titles.SetActive(player, next);
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);

            // ---------------- abas ----------------
            var spec = ModConfig.SpecEnabled.Value ? Specialization.Get(player) : null;
            // Free points are total minus spent. They appear in the tab label as a reminder, e.g.
            // "Atributos (3)".
            int freeAttr = prog.TotalPoints - prog.SpentPoints;
            int freeSpec = spec != null ? spec.Available(player) : 0;
            string attrTab = freeAttr > 0 ? "Atributos (" + freeAttr + ")" : "Atributos";
            string specTab = freeSpec > 0 ? "Especializacao (" + freeSpec + ")" : "Especializacao";
            // Pending invites take priority over the member count in the group tab label.
            string grpTab = Social.Group.Invites.Count > 0 ? "Grupo (!)" : Social.Group.InGroup ? "Grupo (" + Social.Group.Members.Count + ")" : "Grupo";
            // tabs and tabIds are filled in parallel, so toolbar index k maps to tab id tabIds[k].
            // The attributes tab is always at index 0.
            var tabs = new List<string> { attrTab };
            var tabIds = new List<int> { 0 };
            if (spec != null) { tabs.Add(specTab); tabIds.Add(1); }
            if (ModConfig.GroupEnabled.Value)
            {
                tabs.Add(grpTab);
                tabIds.Add(3);
            }
            if (Social.Clan.Enabled)
            {
                var cinfo = Social.Clan.Mine;
                tabs.Add(Social.Clan.Invites.Count > 0 ? "Cla (!)" : cinfo != null ? "Cla [" + cinfo.Tag + "]" : "Cla");
                tabIds.Add(4);
            }
            // _tab holds a tab id (0, 1, 3, 4), not a toolbar index, because the visible tabs
            // depend on config. If the stored id's tab has been hidden, IndexOf returns -1, and
            // _tab falls back to the first tab, so the switch below draws the tab the toolbar
            // shows.
            int cur2 = Mathf.Max(0, tabIds.IndexOf(_tab));
            if (tabIds.IndexOf(_tab) < 0) _tab = tabIds[0];
            int pick = GUILayout.Toolbar(cur2, tabs.ToArray(), GUILayout.Height(26f));
            // A new pick also resets the scroll, so the new tab opens at the top.
            if (pick != cur2) { _tab = tabIds[pick]; _scroll = Vector2.zero; }
            GUILayout.Space(6f);

            // Altura visivel das abas: mantem a janela do tamanho da tela, com scroll interno.
            float uiScale = Mathf.Clamp(Screen.height / 1080f, 0.75f, 2.5f);
            // The scroll height is the screen height in logical units minus 330 for the header and
            // buttons, clamped to 260..560. At 1080 pixels that gives 750, clamped to 560; at 600
            // pixels the scale clamps to 0.75, giving 800 - 330 = 470.
            float availLogical = Mathf.Clamp(Screen.height / uiScale - 330f, 260f, 560f);
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(availLogical));

            // Any id other than 1, 3 or 4 draws the attributes tab, with the respec button and the
            // title list below it.
            switch (_tab)
            {
                case 1:
                    DrawSpecialization(player, prog);
                    break;
                case 3:
                    DrawGroup(player);
                    break;
                case 4:
                    DrawClan(player);
                    break;
                default:
                    DrawAttributes(player, prog);

                    GUILayout.Space(10f);
                    Separator();
                    GUILayout.Space(8f);

                    // CanRespec is asked every frame, both to enable the button and to explain why
                    // it is blocked.
                    bool canRespec = PlayerProgress.CanRespec(player, out var why);
                    // Enabled only when respec is on, some points are spent in attributes or
                    // specialization, and CanRespec agrees.
                    GUI.enabled = ModConfig.RespecEnabled.Value && (prog.SpentPoints > 0 || (spec != null && spec.SpentTotal > 0)) && canRespec;
                    if (GUILayout.Button("Redistribuir todos os pontos (atributos e especializacao)", GUILayout.Height(26f)))
                    {
                        // Specialization is reset only after the attribute respec succeeds; on
                        // failure the returned reason is shown instead.
                        if (prog.RespecAll(player, out _respecReason))
                        {
                            spec?.Reset(player, out _);
                            RefreshStats(player);
                            player.Message(MessageHud.MessageType.Center, "Pontos redistribuidos", 0, null);
                        }
                        else player.Message(MessageHud.MessageType.Center, _respecReason, 0, null);
                    }
                    GUI.enabled = true;
                    // The reason label appears only when respec is on but blocked, not when the
                    // option is off.
                    if (!canRespec && ModConfig.RespecEnabled.Value)
                        GUILayout.Label("<size=12><color=#" + Muted + "><i>" + why + "</i></color></size>");

                    GUILayout.Space(10f);
                    Separator();
                    GUILayout.Space(6f);
                    GUILayout.Label("<b>Titulos</b>  <size=12><color=#" + Muted + ">" + earned.Count + "/" + Titles.Defs.Length + " · clique no nome para usar</color></size>");
                    var stats = Titles.Stats(player);
                    foreach (var d in Titles.Defs)
                    {
                        // Each title's progress comes from its Value function over the stats and
                        // the level; the title is complete once that value reaches Goal.
                        long v = d.Value(stats, prog.Level);
                        bool done = v >= d.Goal;
                        bool active = d.Id == cur;
                        GUILayout.BeginHorizontal(GUILayout.Height(22f));
                        // Only completed titles are clickable, and clicking the active one clears
                        // it by setting an empty id.
                        GUI.enabled = done;
                        if (GUILayout.Button("<size=12>" + (active ? "★ " : "") + d.Name + "</size>", GUILayout.Width(200f), GUILayout.Height(20f)))
                            Titles.SetActive(player, active ? "" : d.Id);
                        GUI.enabled = true;
                        string vc = done ? Gold : Muted;
                        // Progress is capped at the goal for display, so 150 against a goal of 100
                        // shows 100/100.
                        GUILayout.Label("<size=12><color=#" + vc + ">" + Math.Min(v, d.Goal) + "/" + d.Goal + " " + d.How + "</color></size>");
                        GUILayout.EndHorizontal();
                    }
                    break;
            }

            GUILayout.EndScrollView();

            // The close button and dragging exist only in the floating view; the
            // inventory-attached window has neither.
            if (PanelOpen)
            {
                GUILayout.Space(6f);
                if (GUILayout.Button("Fechar", GUILayout.Height(24f))) PanelOpen = false;
                // The drag area is the top 26 units across any width, which covers the title bar.
                GUI.DragWindow(new Rect(0, 0, 10000, 26));
            }
        }

        /// <summary>
        /// Draws a header row and one row per attribute in AttrInfo.All. The header column widths
        /// must stay equal to the row widths below so the headers line up.
        /// </summary>
        private void DrawAttributes(Player player, PlayerProgress prog)
        {
            int unspent = prog.UnspentPoints;
            GUILayout.Label(unspent > 0
                ? "<color=#" + Gold + "><b>" + unspent + "</b></color> ponto" + (unspent == 1 ? "" : "s") + " para distribuir"
                : "<color=#" + Muted + ">Nenhum ponto disponivel</color>");
            GUILayout.Space(4f);

            GUILayout.BeginHorizontal();
            GUILayout.Label("<size=11><color=#" + Muted + ">ATRIBUTO</color></size>", GUILayout.Width(126f));
            GUILayout.Label("<size=11><color=#" + Muted + ">PONTOS</color></size>", GUILayout.Width(50f));
            // The 62-unit gap sits over the two 28-wide + and - buttons.
            GUILayout.Space(62f);
            GUILayout.Label("<size=11><color=#" + Muted + ">ITENS</color></size>", GUILayout.Width(48f));
            GUILayout.FlexibleSpace();
            GUILayout.Label("<size=11><color=#" + Muted + ">EFEITO</color></size>", GUILayout.Width(130f));
            GUILayout.EndHorizontal();

            // Stats are computed once per draw, and ValueFor then picks the value that matches
            // each row.
            prog.ComputeStats(player, out float hp, out float stam, out float eitr);
            float carry = player.GetMaxCarryWeight();
            var equipBonus = ItemBonuses.TotalEquipped(player);

            foreach (var attr in AttrInfo.All)
            {
                // The enum value indexes both prog.Spent and the equipment bonus array, so both
                // are read in Attr order.
                int i = (int)attr;
                GUILayout.BeginHorizontal(GUILayout.Height(28f));
                GUILayout.Label("<b>" + AttrInfo.DisplayName(attr) + "</b>", GUILayout.Width(126f));
                GUILayout.Label("<size=16>" + prog.Spent[i] + "</size>", GUILayout.Width(50f));

                // + needs unspent points. - needs points in this attribute and respec enabled, and
                // TryRefund can still refuse it.
                GUI.enabled = unspent > 0;
                if (GUILayout.Button("+", GUILayout.Width(28f), GUILayout.Height(24f)))
                {
                    prog.TrySpend(attr, player);
                    RefreshStats(player);
                }
                GUI.enabled = prog.Spent[i] > 0 && ModConfig.RespecEnabled.Value;
                if (GUILayout.Button("-", GUILayout.Width(28f), GUILayout.Height(24f)))
                {
                    // A refused refund shows its reason as a center message; only a successful one
                    // refreshes the stats.
                    if (!prog.TryRefund(attr, player, out _respecReason))
                        player.Message(MessageHud.MessageType.Center, _respecReason, 0, null);
                    else RefreshStats(player);
                }
                GUI.enabled = true;

                // Shows the attribute bonus from equipped items, or a dash when it is zero or
                // less.
                GUILayout.Label(equipBonus[i] > 0 ? "<color=#" + Bonus + ">+" + equipBonus[i] + "</color>" : "<color=#" + Muted + ">-</color>", GUILayout.Width(48f));

                GUILayout.FlexibleSpace();
                // ValueFor returns text for only four attributes; the others show only their
                // effect name.
                GUILayout.Label("<color=#" + Muted + ">" + AttrInfo.Effect(attr) + "</color>  <b>" + ValueFor(attr, hp, stam, eitr, carry) + "</b>", GUILayout.Width(130f));
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Lists each allowed skill with its trained level, its bonus from points and their sum
        /// capped at 100, plus a + button to spend a point.
        /// </summary>
        private void DrawSpecialization(Player player, PlayerProgress prog)
        {
            var spec = Specialization.Get(player);
            if (spec == null) return;
            int free = spec.Available(player);
            int total = Specialization.TotalPointsFor(prog.Level);
            int per = ModConfig.SpecLevelsPerPoint.Value;
            // The next point arrives at the next multiple of per above Level. With per 5, level 7
            // gives (1 + 1) * 5 = 10 and level 10 gives 15. The hint is dropped when that level is
            // above MaxLevel.
            int nextAt = (prog.Level / per + 1) * per;

            GUILayout.Label("<b>Especializacao</b>  <size=12><color=#" + Muted + ">" + free + " de " + total + " ponto(s) · 1 a cada " + per + " levels · +" + ModConfig.SpecSkillPerPoint.Value.ToString("0") + " na skill por ponto" + (nextAt <= ModConfig.MaxLevel.Value ? " · proximo no level " + nextAt : "") + "</color></size>");
            GUILayout.Space(2f);

            var skills = player.GetSkills();
            foreach (var skill in Specialization.Allowed)
            {
                float trained = skills.GetSkill(skill).m_level;
                float bonus = spec.BonusFor(skill);
                // The effective level is capped at 100, so trained 85 with a bonus of 20 shows
                // 100.
                float effective = Mathf.Min(100f, trained + bonus);

                GUILayout.BeginHorizontal(GUILayout.Height(22f));
                GUILayout.Label("<size=13>" + Specialization.Name(skill) + "</size>", GUILayout.Width(150f));
                string b = bonus > 0f ? "  <color=#" + Bonus + ">+" + bonus.ToString("0") + "</color>" : "";
                GUILayout.Label("<size=12><color=#" + Muted + ">treinado " + trained.ToString("0") + "</color>" + b + "  <color=#" + Gold + ">= " + effective.ToString("0") + "</color></size>", GUILayout.Width(200f));
                GUILayout.FlexibleSpace();
                int pts = spec.PointsIn(skill);
                if (pts > 0) GUILayout.Label("<size=12><color=#" + Muted + ">" + pts + " pt" + "</color></size>", GUILayout.Width(40f));
                // The + is disabled with no free points, or once the effective level shown is
                // already 100.
                GUI.enabled = free > 0 && effective < 100f;
                if (GUILayout.Button("+", GUILayout.Width(26f), GUILayout.Height(20f)))
                {
                    // Spend reports a refusal through err, which is shown as a center message.
                    if (!spec.Spend(player, skill, out var err))
                        player.Message(MessageHud.MessageType.Center, err, 0, null);
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            GUILayout.Label("<size=11><color=#" + Muted + ">O bonus entra no calculo de dano, bloqueio e stamina como nivel de skill. A tela de skills do jogo mostra so o treinado.</color></size>");
        }

        /// <summary>
        /// Shows pending group invites, the current members and nearby players who can be invited.
        /// </summary>
        private void DrawGroup(Player player)
        {
            GUILayout.Label("<b>Grupo</b>  <size=12><color=#" + Muted + ">" + (Social.Group.InGroup ? Social.Group.Members.Count + " membro(s)" : "sem grupo") + "</color></size>");
            GUILayout.Space(2f);

            // invites pendentes
            foreach (var inv in new List<Social.Group.Invite>(Social.Group.Invites))
            {
                // The invite list is iterated through a copy, so Accept or Decline changing it
                // does not break the loop.
                GUILayout.BeginHorizontal(GUILayout.Height(24f));
                GUILayout.Label("<size=12>Convite de <b>" + inv.FromName + "</b></size>", GUILayout.Width(220f));
                if (GUILayout.Button("Aceitar", GUILayout.Width(70f), GUILayout.Height(22f))) Social.Group.Accept(inv);
                if (GUILayout.Button("Recusar", GUILayout.Width(70f), GUILayout.Height(22f))) Social.Group.Decline(inv);
                GUILayout.EndHorizontal();
            }

            // membros do grupo
            if (Social.Group.InGroup)
            {
                // Also copied, so Kick can change the member list during the loop.
                foreach (var mbr in new List<Social.Group.Member>(Social.Group.Members))
                {
                    GUILayout.BeginHorizontal(GUILayout.Height(24f));
                    string star = mbr.Uid == Social.Group.LeaderUid ? "★ " : "";
                    string youTag = mbr.Uid == Social.Group.MyUid ? " <size=11><color=#" + Muted + ">(voce)</color></size>" : "";
                    // FindPlayer returns the member's Player instance when one is found. Otherwise
                    // the row shows "longe" in place of health.
                    var mp = Social.Group.FindPlayer(mbr.Uid);
                    string stat = mp != null ? " <size=11><color=#" + Muted + ">" + mp.GetHealth().ToString("0") + "/" + mp.GetMaxHealth().ToString("0") + "</color></size>" : " <size=11><color=#" + Muted + ">longe</color></size>";
                    GUILayout.Label("<size=13>" + star + mbr.Name + youTag + stat + "</size>", GUILayout.Width(300f));
                    GUILayout.FlexibleSpace();
                    // Remover appears only for the leader and never on the leader's own row.
                    if (Social.Group.IsLeader && mbr.Uid != Social.Group.MyUid && GUILayout.Button("Remover", GUILayout.Width(70f), GUILayout.Height(22f)))
                        Social.Group.Kick(mbr);
                    GUILayout.EndHorizontal();
                }

                // Both labels call Group.Leave; the leader sees "Desfazer grupo".
                if (GUILayout.Button(Social.Group.IsLeader ? "Desfazer grupo" : "Sair do grupo", GUILayout.Width(130f), GUILayout.Height(22f)))
                    Social.Group.Leave();
                GUILayout.Space(4f);
            }

            // convidaveis por perto
            var nearby = Social.Group.Invitable();
            if (nearby.Count == 0)
                GUILayout.Label("<size=12><color=#" + Muted + ">Ninguem por perto para convidar (ate " + ModConfig.GroupInviteRange.Value.ToString("0") + " m).</color></size>");
            foreach (var p in nearby)
            {
                GUILayout.BeginHorizontal(GUILayout.Height(24f));
                GUILayout.Label("<size=13>" + p.GetPlayerName() + "</size>  <size=11><color=#" + Muted + ">" + Vector3.Distance(p.transform.position, player.transform.position).ToString("0") + " m</color></size>", GUILayout.Width(300f));
                GUILayout.FlexibleSpace();
                // Inviting is allowed only when not in a group or when leading it.
                GUI.enabled = !Social.Group.InGroup || Social.Group.IsLeader;
                if (GUILayout.Button("Convidar", GUILayout.Width(80f), GUILayout.Height(22f)))
                {
                    // SendInvite returns an error text, or null on success; only errors are shown.
                    string e = Social.Group.SendInvite(p);
                    if (e != null) player.Message(MessageHud.MessageType.TopLeft, e);
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(12f);
        }

        /// <summary>
        /// Draws the XP bar in a 20-high rect. It paints a border-colored rect one unit larger on
        /// each side, then the dark background, then the fill scaled by progress, and finally the
        /// centered text on top.
        /// </summary>
        private static void DrawXpBar(PlayerProgress prog, bool atCap)
        {
            Rect r = GUILayoutUtility.GetRect(1f, 20f, GUILayout.ExpandWidth(true));
            GUI.color = BorderColor;
            GUI.DrawTexture(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f), White);
            GUI.color = BarBg;
            GUI.DrawTexture(r, White);
            // At the cap the bar is full, whatever LevelProgress holds.
            float p = atCap ? 1f : prog.LevelProgress;
            GUI.color = XpFill;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width * p, r.height), White);
            // GUI.color is global, so it is reset to white before the label and any later drawing.
            GUI.color = Color.white;

            var style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 12, fontStyle = FontStyle.Bold };
            style.normal.textColor = Color.white;
            // The percent is p times 100 rounded, so progress 0.456 shows 46%.
            string txt = atCap ? "LEVEL MAXIMO" : prog.Xp + " / " + prog.XpForNextLevel + " XP   (" + (p * 100f).ToString("0") + "%)";
            GUI.Label(r, txt, style);
        }

        /// <summary>
        /// Draws a full-width line one unit high in the border color at half alpha.
        /// </summary>
        private static void Separator()
        {
            Rect r = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true));
            GUI.color = new Color(BorderColor.r, BorderColor.g, BorderColor.b, 0.5f);
            GUI.DrawTexture(r, White);
            GUI.color = Color.white;
        }

        // ----- icone de equipamento -----

        private static void DrawIcon(ItemDrop.ItemData item, float size)
        {
            Rect r = GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
            Sprite sprite = null;
            try { sprite = item.GetIcon(); } catch { }
            if (sprite == null || sprite.texture == null) return;
            Texture2D tex = sprite.texture;
            Rect src;
            try { src = sprite.textureRect; } catch { src = new Rect(0, 0, tex.width, tex.height); }
            Rect uv = new Rect(src.x / tex.width, src.y / tex.height, src.width / tex.width, src.height / tex.height);
            GUI.DrawTextureWithTexCoords(r, tex, uv, true);
        }

        private static int SlotOrder(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                    return 0;
                case ItemDrop.ItemData.ItemType.Shield: return 1;
                case ItemDrop.ItemData.ItemType.Helmet: return 2;
                case ItemDrop.ItemData.ItemType.Chest: return 3;
                case ItemDrop.ItemData.ItemType.Legs: return 4;
                case ItemDrop.ItemData.ItemType.Shoulder: return 5;
                case ItemDrop.ItemData.ItemType.Utility: return 6;
                case ItemDrop.ItemData.ItemType.Trinket: return 7;
                case ItemDrop.ItemData.ItemType.Torch: return 8;
                case ItemDrop.ItemData.ItemType.Tool: return 9;
                default: return 20;
            }
        }

        private static string SlotName(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon: return "Arma";
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon: return "Arma 2M";
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return "Arma 2M";
                case ItemDrop.ItemData.ItemType.Bow: return "Arco";
                case ItemDrop.ItemData.ItemType.Shield: return "Escudo";
                case ItemDrop.ItemData.ItemType.Helmet: return "Cabeca";
                case ItemDrop.ItemData.ItemType.Chest: return "Peito";
                case ItemDrop.ItemData.ItemType.Legs: return "Pernas";
                case ItemDrop.ItemData.ItemType.Shoulder: return "Capa";
                case ItemDrop.ItemData.ItemType.Utility: return "Utilidade";
                case ItemDrop.ItemData.ItemType.Trinket: return "Amuleto";
                case ItemDrop.ItemData.ItemType.Torch: return "Tocha";
                case ItemDrop.ItemData.ItemType.Tool: return "Ferramenta";
                case ItemDrop.ItemData.ItemType.Ammo: return "Municao";
                default: return item.m_shared.m_itemType.ToString();
            }
        }

        /// <summary>
        /// Formats the derived value for the attributes that have one: health, stamina, eitr, or
        /// carry weight with " kg". Any other attribute gets an empty string.
        /// </summary>
        private static string ValueFor(Attr attr, float hp, float stam, float eitr, float carry)
        {
            switch (attr)
            {
                case Attr.Vitality: return hp.ToString("0");
                case Attr.Endurance: return stam.ToString("0");
                case Attr.Spirit: return eitr.ToString("0");
                case Attr.Conditioning: return carry.ToString("0") + " kg";
                default: return "";
            }
        }

        /// <summary>
        /// Called after point changes made in the panel; a null player is ignored.
        /// </summary>
        internal static void RefreshStats(Player player)
        {
            if (player != null) player.UpdateFood(0f, true);
        }

        /// <summary>
        /// Adapter between the game's TextInput prompt and a callback: GetText supplies the
        /// starting text, with null shown as empty, and SetText passes whatever text it receives to
        /// the callback.
        /// </summary>
        private sealed class ClanTextReceiver : TextReceiver
        {
            private readonly Action<string> _onText;
            private readonly string _initial;

            public ClanTextReceiver(string initial, Action<string> onText)
            {
                _initial = initial;
                _onText = onText;
            }

            public string GetText() { return _initial ?? ""; }

            public void SetText(string text) { _onText?.Invoke(text); }
        }
    }
}
