/*
 * Builds the mod's settings and keybinds list inside a page that SettingsTabs hands over through
 * Host, and reads and writes every value through BepInEx config entries and the feature classes
 * that own them. Tick runs each frame. While the page is closed, it disarms any key capture and
 * forgets what was built. While the page is open, it rebuilds the footer on a tab change, polls an
 * armed capture and refreshes the hint. It then joins every value the list shows into one
 * signature string and calls Build only when that string differs from the last one. Rows come from
 * Setting, which filters by the search text and clears _built on click, so every change rebuilds
 * on the next Tick. Key binding flows from StartCapture, to Capture over later frames, to OurUses
 * and VanillaKeys for conflicts, and finally to Apply, which takes the key from every other holder
 * before writing it.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.WowHud;

namespace ValheimMMO.UI
{
    /// <summary>
    /// ValheimMMO's settings inside Valheim's own jewelled panel: one Options
    /// screen with tabs (SettingsTabs). Rows: toggles that flip on click, cycle
    /// buttons for small choices, and key buttons you click then press a key
    /// for. Everything reads from and writes to BepInEx config, so the config
    /// file stays the source of truth.
    ///
    /// The list only rebuilds when a setting actually changed: once per open,
    /// and after each change.
    /// </summary>
    public static class SettingsPanel
    {
        /// <summary>
        /// Signature of the last build. Null makes the next Tick rebuild; Host, a closed page, a
        /// row click, a confirmed conflict and a search edit all reset it.
        /// </summary>
        private static string _built;
        /// <summary>
        /// The tab the footer was last built for (true for Keybinds). Null means there is no footer
        /// yet, and because null never equals a bool, Tick then builds one.
        /// </summary>
        private static bool? _footerFor;
        /// <summary>
        /// The page object given by SettingsTabs. IsOpen and PadScope read its active state, and a
        /// different object makes Host clear it and lay out fresh areas.
        /// </summary>
        private static RectTransform _page;
        private static RectTransform _contentArea;
        private static RectTransform _footerArea;
        /// <summary>
        /// The hosted tab: true for Keybinds, false for Settings.
        /// </summary>
        private static bool _pageKeys;
        /// <summary>
        /// The trimmed search text from the footer field. It is never null, because the field's
        /// listener maps null to an empty string.
        /// </summary>
        private static string _search = "";

        /// <summary>A search filter is typed; "" = everything.</summary>
        private static bool Searching { get { return _search.Length > 0; } }

        /// <summary>A row matching the filter mentions any of these texts.</summary>
        private static bool Matches(params string[] texts)
        {
            // An empty filter matches everything. Otherwise any non-null text that contains the
            // search text, ignoring case, is enough; for example, "glow" matches the row "Weapon
            // glow".
            return !Searching || texts.Any(t => t != null
                && t.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        /// <summary>
        /// The scroll view of the current build, read by the next Build to keep the user's
        /// position.
        /// </summary>
        private static ScrollRect _scroll;
        /// <summary>
        /// Normalized vertical scroll position, where 1 is the top. Host resets it so a newly
        /// hosted tab opens at its top.
        /// </summary>
        private static float _scrollPos = 1f;
        /// <summary>
        /// Row ids have the form bar1 to bar4 followed by a colon and a slot index, or a prefix of
        /// cfg:, combo: or vk: followed by a name.
        /// </summary>
        private static string _capture;          // config key being captured
        private static string _note;             // transient message (conflicts)
        /// <summary>
        /// Unscaled time until which UpdateHint still shows _note; Note sets it 4 s ahead.
        /// </summary>
        private static float _noteUntil;
        /// <summary>
        /// The footer text made by BuildFooter; it is null until the first footer exists.
        /// </summary>
        private static Text _hint;
        /// <summary>
        /// UpdateHint, BuildKeys and the slot instructions show this while a capture is armed.
        /// </summary>
        public const string CaptureHint = "Press a key · Delete clears · Esc cancels";
        /// <summary>
        /// Capture tells PressedSingle whether more than two frames have passed since this frame,
        /// so a Valheim row does not take the key that armed it.
        /// </summary>
        private static int _captureFrame;        // capture skips its own frame

        /// <summary>
        /// The panel counts as open only while the hosted page is active in the hierarchy, so
        /// backing out of the tabs closes it without any call here.
        /// </summary>
        public static bool IsOpen { get { return _page != null && _page.gameObject.activeInHierarchy; } }

        /// <summary>The open page, or null while the panel is closed.</summary>
        internal static RectTransform PadScope { get { return IsOpen ? _page : null; } }

        /// <summary>Open on the settings tab.</summary>
        public static void Open() { SettingsTabs.Open(false); }

        /// <summary>Open on the controls tab (the keybinds menu).</summary>
        public static void OpenKeybinds() { SettingsTabs.Open(true); }

        /// <summary>The page shows the keys (the Keybinds tab).</summary>
        private static bool KeysPage { get { return _pageKeys; } }

        /// <summary>
        /// The tabs host the page here: its content and footer areas are made
        /// once per page object, and every hosting starts a fresh build.
        /// </summary>
        public static void Host(RectTransform page, bool keys)
        {
            // Only a new page object has its children destroyed and its areas rebuilt; hosting the
            // same page again keeps them.
            if (_page != page)
            {
                _page = page;
                for (int i = page.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.Destroy(page.GetChild(i).gameObject);
                // The content stretches over the page minus 56 px at the bottom and 10 px at the
                // top, leaving the bottom strip to the footer.
                _contentArea = UiKit.Stretch("Content", page, 0f);
                _contentArea.offsetMin = new Vector2(0f, 56f);
                _contentArea.offsetMax = new Vector2(0f, -10f);
                // The footer is anchored to the bottom edge and is 50 px tall, inside the strip
                // the content leaves free.
                _footerArea = UiKit.Stretch("Footer", page, 0f);
                _footerArea.anchorMax = new Vector2(1f, 0f);
                _footerArea.offsetMax = new Vector2(0f, 50f);
            }
            // Clearing both built markers makes the next Tick rebuild the footer and the rows for
            // the tab just hosted.
            _pageKeys = keys;
            _built = null;
            _footerFor = null;
            _scrollPos = 1f;
            // The old scroll view is forgotten, so Build keeps the top position above.
            _scroll = null;
        }

        // -- Lifecycle ------------------------------------------------------

        /// <summary>
        /// Watch for changes and clicks, only while the panel is up. Cheap when
        /// idle: the list is rebuilt only when the signature changed.
        /// </summary>
        public static void Tick()
        {
            if (!IsOpen)
            {
                // Backing out of the tabs (Esc, switching menus) can leave a key
                // capture armed: it would then run in the background and could
                // rebind a key the next time a settings UI had it open.
                if (ActionBar.Binding) ActionBar.EndBinding();
                // Forgetting the signature and the footer tab makes the next open rebuild both,
                // and the new footer also empties the search.
                _capture = null;
                _built = null;
                _footerFor = null;
                return;
            }
            // A tab switch rebuilds the footer first, which empties the search before the
            // signature below is taken.
            if (_footerFor != _pageKeys) BuildFooter();
            // Capture polls input every frame while armed. A finished capture changes _capture and
            // the keys, so this Tick's signature already includes the result.
            if (_capture != null) Capture();
            UpdateHint();
            // Keys, capture state and search text count too: they change what gets built.
            string keys = "";
            // Four bars of ten slots each, the same 4 x 10 grid that OurUses and Apply walk.
            for (int b = 0; b < 4; b++)
                for (int i = 0; i < 10; i++)
                    keys += ActionBar.BarKey(b, i) + ",";
            // The current value of every ValheimMMO key and combination entry, so a key written
            // from anywhere shows up in the list.
            foreach (var entry in KeyEntries()) keys += entry.Value + ",";
            foreach (var entry in ComboEntries()) keys += entry.Value + ",";
            // Valheim's own keys count only on the Keybinds tab, the only place they are shown.
            if (KeysPage)
                foreach (string name in VanillaBindings.Names()) keys += VanillaBindings.Shown(name) + ",";
            // Capture, note, tab and search text are appended too, so, for example, arming a row
            // or typing one letter of a search rebuilds the list.
            keys = keys + _capture + "|" + _note + "|" + KeysPage + "|" + _search;
            string signature = ActionBar.LayoutSignature()
                + "|" + ActionBar.Binding + "|" + ActionBar.BindingSlot + "|" + BagLayout.Enabled
                + "|" + ValheimMMO.Social.DeathFeed.HudOn + "|" + AchievementToast.On
                + "|" + ValheimMMO.Stats.HitTags.On + "|" + ValheimMMO.Social.FriendsClient.NoticesOn
                + "|" + ValheimMMO.Professions.CraftingPlus.Enabled
                + "|" + Clock.On + "|" + PerfOverlay.On
                + "|" + Nameplates.Enabled + "|" + Nameplates.Range
                + "|" + Nameplates.OnlyHurt + "|" + Nameplates.BarWidth
                + "|" + Nameplates.BarHeight + "|" + Nameplates.Scale
                + "|" + Nameplates.HealthText
                + "|" + Nameplates.ShowLevel + "|" + Nameplates.ShowName
                + "|" + Nameplates.ShowFriendly + "|" + Nameplates.AlwaysFriendlyPlayers
                + "|" + Nameplates.PartyPlates + "|" + Nameplates.GuildPlates
                + "|" + ValheimMMO.Cosmetics.WeaponGlow.Current
                + "|" + ValheimMMO.Loot.ArmorMasks.Current
                + "|" + ValheimMMO.QuickUi.OtherFx.On
                + "|" + ValheimMMO.Classes.SpellFx.Signature
                + "|" + MmoControls.Enabled + "|" + MmoControls.ClickRuns
                + "|" + ValheimMMO.Social.DiscordPresence.Enabled
                + "|" + ValheimMMO.Social.DiscordLinkClient.Version
                + "|" + ChatLayout.Signature()
                + "|" + ValheimMMO.Server.RealmDigest.ShownHere + ValheimMMO.Server.RealmDigest.NameMe
                + "|" + ClientOptions.Signature()
                + "|" + ValheimMMO.Social.VoiceChat.Signature()
                + "|" + ValheimMMO.QuickWins.GraphicsPlus.Signature()
                + "|" + keys;
            // An equal signature means nothing shown has changed, so an idle frame costs only the
            // string building above.
            if (signature == _built) return;
            _built = signature;
            Build();
        }

        // -- Build ----------------------------------------------------------
        

        private static void Build()
        {
            // Keeps the position of the build being replaced. After Host has nulled _scroll, the
            // top position Host set is kept instead.
            if (_scroll != null) _scrollPos = _scroll.verticalNormalizedPosition;
            // Every build starts from an empty content area and a new scroll view; no row objects
            // are reused.
            for (int i = _contentArea.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_contentArea.GetChild(i).gameObject);
            var viewport = UiKit.ScrollView(UiKit.Stretch("Rows", _contentArea, 0f), out _scroll);
            // The name and help column gets this width minus 220 px, leaving room for the value
            // button on the right.
            float width = _contentArea.rect.width - 16f;   // scrollbar space
            // Rows stack down through flow; after the last row, its Y plus 12 px becomes the
            // scroll height.
            var flow = new Flow(viewport, 0f, 0f, 0f);

            // The Keybinds tab sets its scroll height and position here, while the Settings tab
            // does so at the end of ScreenAndRest.
            if (KeysPage)
            {
                BuildKeys(flow, width);
                UiKit.SetScrollHeight(viewport, flow.Y + 12f);
                // The canvases are updated before the position is restored, so the saved fraction
                // applies to the new content height.
                Canvas.ForceUpdateCanvases();
                _scroll.verticalNormalizedPosition = _scrollPos;
            }
            else
            {
                // Settings tab order: action bars, controls, nameplates, option groups, chat,
                // voice, graphics, then screen, privacy and help.
                Header(flow, "Action bars");
                ActionBarSettings(flow, width);
                Header(flow, "Controls");
                Setting(flow, width, "MMO Controls",
                    "Play with MMO controls: free cursor, hold right mouse to steer (A/D strafe), left drag to look around, A/D turn, both buttons run, click to target.",
                    MmoControls.Enabled ? "On" : "Off", () => MmoControls.Enabled = !MmoControls.Enabled);
                // The steering click row appears only while MMO controls are on; turning them off
                // hides it on the next build.
                if (MmoControls.Enabled)
                    Setting(flow, width, "Left click while steering",
                        "With right mouse held, a left click attacks, or runs forward (then attack with Mmo Attack or a right click on the enemy).",
                        MmoControls.ClickRuns ? "Runs" : "Attacks",
                        () => MmoControls.ClickRuns = !MmoControls.ClickRuns);
                // This is a plain text line, not a Setting row, so the search filter does not hide
                // it.
                flow.Text("Keys are on the Keybinds tab (Valheim's own keys too).",
                    TextStyle.Small, Theme.TextMuted, TextAnchor.UpperLeft, 24f, 6f);

                Header(flow, "Nameplates");
                // Nameplate rows appear only while nameplates are enabled; otherwise the section
                // shows just its header.
                if (Nameplates.Enabled)
                {
                    Setting(flow, width, "Only in combat",
                        "Only creatures that are hurt, after you or your target get a nameplate.",
                        Nameplates.OnlyHurt ? "On" : "Off",
                        () => Nameplates.OnlyHurt = !Nameplates.OnlyHurt);
                    Setting(flow, width, "Nameplate width", "Width of the health bar.",
                        Nameplates.BarWidth.ToString(), Nameplates.CycleWidth);
                    Setting(flow, width, "Nameplate height", "Height of the health bar.",
                        Nameplates.BarHeight.ToString(), Nameplates.CycleHeight);
                    Setting(flow, width, "Nameplate size", "Size of the whole nameplate.",
                        Nameplates.Scale.ToString("0.##") + "x", Nameplates.CycleScale);
                    Setting(flow, width, "Health text", "A number on the bar: none, percent, or current health.",
                        Nameplates.HealthText, Nameplates.CycleText);
                    Setting(flow, width, "Show level", "The creature's level before its name.",
                        Nameplates.ShowLevel ? "On" : "Off",
                        () => Nameplates.ShowLevel = !Nameplates.ShowLevel);
                    Setting(flow, width, "Show name", "The creature's name over the bar.",
                        Nameplates.ShowName ? "On" : "Off",
                        () => Nameplates.ShowName = !Nameplates.ShowName);
                    Setting(flow, width, "Friendly nameplates", "Also show nameplates over friendly players, pets and NPCs.",
                        Nameplates.ShowFriendly ? "On" : "Off",
                        () => Nameplates.ShowFriendly = !Nameplates.ShowFriendly);
                    Setting(flow, width, "Always show friendly players",
                        "Nameplates with class and level over every friendly player in range, not only party and guild.",
                        Nameplates.AlwaysFriendlyPlayers ? "On" : "Off",
                        () => Nameplates.AlwaysFriendlyPlayers = !Nameplates.AlwaysFriendlyPlayers);
                    Setting(flow, width, "Party nameplates", "Always show nameplates with class and level over your party and raid.",
                        Nameplates.PartyPlates ? "On" : "Off",
                        () => Nameplates.PartyPlates = !Nameplates.PartyPlates);
                    Setting(flow, width, "Guild nameplates", "Always show nameplates with class and level over your guild members.",
                        Nameplates.GuildPlates ? "On" : "Off",
                        () => Nameplates.GuildPlates = !Nameplates.GuildPlates);
                }

                // Option toggles, one section per group as they are listed.
                string sectionShown = null;
                // Options are walked in list order, and a header is added whenever the group
                // differs from the last shown option, so only adjacent options of one group share
                // a header.
                foreach (var opt in ClientOptions.All)
                    if (Matches(opt.Label, opt.Tip))
                {
                    if (opt.Group != sectionShown)
                    {
                        sectionShown = opt.Group;
                        Header(flow, sectionShown);
                    }
                    // The closure captures o and reads its current value on each click, so it
                    // flips whatever the option holds at that moment.
                    var o = opt;
                    Setting(flow, width, o.Label, o.Tip, o.Get() ? "On" : "Off",
                        () => o.Set(!o.Get()));
                }

                // sectionShown lets the chat rows join a Chat group that ended the option list,
                // instead of adding a second Chat header.
                ChatLayoutSettings(flow, width, sectionShown);
                VoiceSettings(flow, width);
                GraphicsRows(flow, width);

                Header(flow, "Screen");
                ScreenAndRest(flow, width, viewport);
            }
        }

        private static void VoiceSettings(Flow flow, float width)
        {
            // Without voice support, the whole section, header included, is left out.
            if (!ValheimMMO.Social.VoiceChat.Available) return;
            Header(flow, "Voice chat");
            Setting(flow, width, "Voice chat",
                "Talk to players near you and hear them from where they stand. Only players within range, in the same place (and not muted or ignoring you), through Valve's Steam relay servers, so other players never see your IP address. Nothing is recorded; the realm never receives your voice. On by default, push to talk: you are only heard while you hold the talk key. Turn it off here.",
                ValheimMMO.Social.VoiceChat.Enabled ? "On" : "Off", ValheimMMO.Social.VoiceChat.ToggleEnabled);
            // The rows below only apply while voice is on. Open-mic sensitivity and party volume
            // also depend on their own switches.
            if (!ValheimMMO.Social.VoiceChat.Enabled) return;
            Setting(flow, width, "Talk mode",
                "Push to talk: hold the key set on the Keybinds tab (" + ValheimMMO.Social.VoiceChat.TalkKeyName + " by default). Open mic: a noise gate opens when you speak.",
                ValheimMMO.Social.VoiceChat.ModeName, ValheimMMO.Social.VoiceChat.ToggleMode);
            if (ValheimMMO.Social.VoiceChat.OpenMic)
                Setting(flow, width, "Open-mic sensitivity",
                    "How easily the gate opens when you speak. Your microphone's own level is the one set in Windows.",
                    ValheimMMO.Social.VoiceChat.GateName, ValheimMMO.Social.VoiceChat.CycleGate);
            Setting(flow, width, "Voice volume", "How loud other players sound.",
                ValheimMMO.Social.VoiceChat.OutputLabel, ValheimMMO.Social.VoiceChat.CycleOutput);
            Setting(flow, width, "Party voice",
                "Your party, or your whole raid in a raid, hears you at any distance while you hold the party talk key (" + ValheimMMO.Social.VoiceChat.GroupKeyName + " by default, on the Keybinds tab), and you hear them. In a battleground: your own team only.",
                ValheimMMO.Social.VoiceChat.GroupOn ? "On" : "Off",
                () => ValheimMMO.Social.VoiceChat.GroupOn = !ValheimMMO.Social.VoiceChat.GroupOn);
            if (ValheimMMO.Social.VoiceChat.GroupOn)
                Setting(flow, width, "Party and raid volume", "How loud party and raid members sound.",
                    ValheimMMO.Social.VoiceChat.GroupOutputLabel, ValheimMMO.Social.VoiceChat.CycleGroupOutput);
            Setting(flow, width, "Voice range",
                "How far your voice carries and how far you hear others (the realm sets the most). Mute a player from their player menu (E).",
                ValheimMMO.Social.VoiceChat.RangeLabel, ValheimMMO.Social.VoiceChat.CycleRange);
        }

        private static void GraphicsRows(Flow flow, float width)
        {
            // The section is skipped when the search matches none of these terms, so its header
            // never stands alone. Rows are still filtered one by one in Setting.
            if (!Matches("Graphics shadow distance", "LOD bias", "Ambient occlusion",
                "Grass distance", "Grass density", "Render scale",
                "Screen-space reflections"))
                return;
            Header(flow, "Graphics");
            // A range past the engine's own choices: looks better, costs frames.
            Setting(flow, width, "Shadow distance", "How far shadows reach, up to 300 m (Valheim's highest is 150 m). Costs frame rate. \"Game's\" keeps what Valheim's own Graphics settings say.",
                ValheimMMO.QuickWins.GraphicsPlus.ShadowLabel,
                ValheimMMO.QuickWins.GraphicsPlus.CycleShadow);
            Setting(flow, width, "LOD bias", "How far away things keep their detailed models. Higher looks better and costs frame rate. \"Game's\" keeps what Valheim's own Graphics settings say.",
                ValheimMMO.QuickWins.GraphicsPlus.LodLabel,
                ValheimMMO.QuickWins.GraphicsPlus.CycleLod);
            Setting(flow, width, "Ambient occlusion", "The soft shading in corners and under things: off, low, medium, high, very high. \"Game's\" keeps what Valheim's own Graphics settings say.",
                ValheimMMO.QuickWins.GraphicsPlus.SsaoLabel,
                ValheimMMO.QuickWins.GraphicsPlus.CycleSsao);
            // The reflections row shows only where GraphicsPlus reports reflections available, and
            // its value reads the config entry directly.
            if (ValheimMMO.QuickWins.GraphicsPlus.ReflectionsAvailable)
                Setting(flow, width, "Screen-space reflections", "Reflections of the picture on shiny surfaces.",
                    ValheimMMO.QuickWins.GraphicsPlus.Reflections.Value ? "On" : "Off",
                    ValheimMMO.QuickWins.GraphicsPlus.ToggleReflections);
            Setting(flow, width, "Grass distance", "How far away grass is drawn. \"Game's\" keeps what Valheim's own Graphics settings say.",
                ValheimMMO.QuickWins.GraphicsPlus.GrassDistanceLabel,
                ValheimMMO.QuickWins.GraphicsPlus.CycleGrassDistance);
            Setting(flow, width, "Grass density", "How thick the grass is, as a factor of Valheim's. \"Game's\" keeps what Valheim's own Graphics settings say.",
                ValheimMMO.QuickWins.GraphicsPlus.GrassDensityLabel,
                ValheimMMO.QuickWins.GraphicsPlus.CycleGrassDensity);
            // 3D resolution stretched to the screen, the UI still draws native.
            Setting(flow, width, "Render scale", "Draws the 3D picture smaller and stretches it to the screen (UI stays sharp). Lower is faster. Used while Valheim's 3D resolution is at native. \"Game's\" keeps what Valheim's own Graphics settings say.",
                ValheimMMO.QuickWins.GraphicsPlus.ScaleLabel,
                ValheimMMO.QuickWins.GraphicsPlus.CycleScale);
        }

        private static void ChatLayoutSettings(Flow flow, float width, string group)
        {
            // As with graphics, these terms decide whether the chat section appears at all during
            // a search.
            if (!Matches("Edit chat move resize chat window", "Chat text size",
                "Chat background", "Chat stays visible", "Reset chat window")) return;
            // When the option list ended on the Chat group, its header is already there.
            if (group != "Chat") Header(flow, "Chat");
            Setting(flow, width, "Edit chat",
                "Move and resize the chat window: drag its bar and its corner, then Done or Esc. Saved on this computer as fractions of the screen, so another resolution keeps it.",
                "Edit", () =>
                {
                    // The tabs close before chat editing starts, since editing happens on the live
                    // chat window.
                    SettingsTabs.CloseAll();
                    ChatLayout.StartEdit();
                });
            // The value shown is the font name at the current index, which CycleFont advances.
            Setting(flow, width, "Chat text size", "The size of the chat text and the chat line.",
                ChatLayout.FontNames[ChatLayout.FontIndex], ChatLayout.CycleFont);
            Setting(flow, width, "Chat background", "How dark the panel behind the chat is. Default: Valheim's own.",
                ChatLayout.OpacityLabel, ChatLayout.CycleOpacity);
            Setting(flow, width, "Chat stays visible for",
                "How long the chat stays on screen after the last line before it fades out.",
                ChatWindow.VisibleSeconds.ToString("0") + " s", ChatLayout.CycleVisible);
            // Reset appears only once the chat layout has been customised.
            if (ChatLayout.Custom)
                Setting(flow, width, "Reset chat window", "Put the chat back to its default place and size.",
                    "Reset", ChatLayout.Reset);
        }

        /// <summary>
        /// The keys tab: the action bar keys and ValheimMMO's own keys from the
        /// config file, then Valheim's own controls (VanillaBindings), clickable.
        /// </summary>
        private static void BuildKeys(Flow flow, float width)
        {
            // The instructions are hidden during a search, and they turn gold and show CaptureHint
            // while a capture is armed.
            if (!Searching)
                flow.Text(_capture != null ? CaptureHint
                        : "Click a key to change it, then press the new key. Delete clears a key, Esc cancels. Saved right away.",
                    TextStyle.Small, _capture != null ? Theme.GoldBright : Theme.TextMuted, TextAnchor.UpperLeft, 24f, 6f);
            Header(flow, "Action bars");
            // The main bar always gets its slot-key row, while bars 2 to 4 get one only while
            // enabled. Their ids run bar1 to bar4, one above the bar index, as Apply and LabelOf
            // expect.
            BarKeys(flow, width, "Main action bar", "bar1", ActionBar.Bar1KeyText);
            for (int i = 1; i < 4; i++)
            {
                // For-loop variables are shared by all closures, so b is copied for the label
                // lambda to read its own bar.
                int b = i;
                if (ActionBar.BarEnabled(b))
                    BarKeys(flow, width, BarName(b) + " action bar", "bar" + (b + 1),
                        slot => ActionBar.BarKeyText(b, slot));
            }

            // Single-key and combination entries are merged and sorted by config key name. Single
            // keys carry HotkeyGuard's warning after their description and show "none" for
            // KeyCode.None.
            var rows = KeyEntries().Select(e => new
                {
                    key = e.Definition.Key, desc = e.Description.Description + HotkeyGuard.Warning(e.Value),
                    id = "cfg:" + e.Definition.Key,
                    text = e.Value == 0 ? "none" : ActionBar.KeyName(e.Value)
                })
                .Concat(ComboEntries().Select(e => new
                {
                    key = e.Definition.Key, desc = e.Description.Description,
                    id = "combo:" + e.Definition.Key,
                    text = ActionBar.KeyBind.Parse(e.Value).IsSet ? ActionBar.KeyText(e.Value) : "none"
                }))
                .OrderBy(r => r.key);
            foreach (var row in rows)
            {
                // A local copy, so each row's click starts capture for its own id.
                string id = row.id;
                Setting(flow, width, Pretty(row.key), row.desc,
                    _capture == id ? "Press a key..." : row.text, () => StartCapture(id));
            }
            flow.Text(_capture != null ? CaptureHint
                    : "Changes are saved right away (BepInEx config, [Keys]).",
                TextStyle.Small, Theme.TextMuted, TextAnchor.UpperLeft, 24f, 6f);
            // Valheim's own keys next.
            Header(flow, "Valheim's keys");
            flow.Text("Valheim's own controls while you play ValheimMMO. Vanilla Valheim keeps the keys you gave it there. Sheathe weapon has no key here: hold the weapon swap key instead.",
                TextStyle.Small, Theme.TextMuted, TextAnchor.UpperLeft, 40f, 6f);
            foreach (string name in VanillaBindings.Names())
            {
                // Valheim controls get vk: ids, and the help text says whether ValheimMMO changed
                // the key from Valheim's own setting.
                string id = "vk:" + name;
                string shown = VanillaBindings.Shown(name);
                Setting(flow, width, VanillaKeys.Label(name),
                    VanillaBindings.Changed(name) ? "Changed for ValheimMMO" : "As in Valheim's settings",
                    _capture == id ? "Press a key..." : shown, () => StartCapture(id));
            }
            // ResetAll is passed directly, so after a click Setting still clears _built and the
            // next Tick shows the reset keys.
            Setting(flow, width, "Reset Valheim's keys", "Back to your keys from Valheim's own settings (Sheathe weapon: no key).",
                "Reset", VanillaBindings.ResetAll);
        }

        /// <summary>
        /// The tail of the Settings tab: effect, HUD and notice toggles, then privacy, help and
        /// support rows, and finally the scroll height for everything above.
        /// </summary>
        private static void ScreenAndRest(Flow flow, float width, RectTransform content)
        {
            Setting(flow, width, "Weapon glow", "Lights, glowing particles and bright materials of equipped weapons and items, yours and other players' (upgraded Frostfire glows a lot). This computer only.",
                ValheimMMO.Cosmetics.WeaponGlow.Label, ValheimMMO.Cosmetics.WeaponGlow.Cycle);
            Setting(flow, width, "Armor glow", "The faint glow of the carved or stitched lines on rare, dungeon and raid armor, yours and other players': Full, Reduced or Off. This computer only.",
                ValheimMMO.Loot.ArmorMasks.Label, ValheimMMO.Loot.ArmorMasks.Cycle);
            Setting(flow, width, "Reduce other players' effects", "Hides other players' ability effects, hit sparks and dust. Your own effects, enemy and boss telegraphs and world event warnings always show. This computer only.",
                ValheimMMO.QuickUi.OtherFx.On ? "On" : "Off", ValheimMMO.QuickUi.OtherFx.Toggle);
            Setting(flow, width, "Ability effects", "How much of the abilities' effects you see, yours and other players': Full, Reduced (no lingering effects on targets, fewer particles) or Off (sounds only). This computer only.",
                ValheimMMO.Classes.SpellFx.Label, ValheimMMO.Classes.SpellFx.Cycle);
            Setting(flow, width, "Ability sound volume", "How loud the abilities' sounds are, yours and other players'. This computer only.",
                ValheimMMO.Classes.SpellFx.VolumeLabel, ValheimMMO.Classes.SpellFx.CycleVolume);
            Setting(flow, width, "Camera shake on big hits", "A small shake when one of your big abilities lands (a meteor, a leap). Never for other players' abilities. This computer only.",
                ValheimMMO.Classes.SpellFx.ShakeLabel, ValheimMMO.Classes.SpellFx.ToggleShake);
            Setting(flow, width, "Clock", "The day and the time of day under the minimap.",
                Clock.On ? "On" : "Off", Clock.Toggle);
            // The key text is read at build time; when PerfOverlay.Key is null it shows "none".
            Setting(flow, width, "Performance overlay", "Frame rate, ping and network health in the bottom-left corner (hover it for the numbers). Key: " + (PerfOverlay.Key != null ? PerfOverlay.Key.Value.ToString() : "none") + ". This computer only.",
                PerfOverlay.On ? "On" : "Off", PerfOverlay.Toggle);
            Setting(flow, width, "Death feed", "The realm's deaths under the minimap (they always appear in chat).",
                ValheimMMO.Social.DeathFeed.HudOn ? "On" : "Off", ValheimMMO.Social.DeathFeed.ToggleHud);
            Setting(flow, width, "Achievement banner", "A banner at the top of the screen when you earn an achievement (it always appears in chat).",
                AchievementToast.On ? "On" : "Off", AchievementToast.Toggle);
            Setting(flow, width, "Hit reason tags", "A small word by the damage number when a hit does much less (resisted, shielded, armored, too strong) or more (weak). Only the main reason.",
                ValheimMMO.Stats.HitTags.On ? "On" : "Off", ValheimMMO.Stats.HitTags.Toggle);
            Setting(flow, width, "Friend notices", "A chat line when one of your friends comes online or goes offline.",
                ValheimMMO.Social.FriendsClient.NoticesOn ? "On" : "Off", ValheimMMO.Social.FriendsClient.ToggleNotices);
            DiscordSettings(flow, width);
            // The help header is dropped during a search, like every header, but its rows still
            // match on their text.
            Header(flow, "Help");
            // Someone who can't walk out of where they are: /stuck takes them to
            // a safe spot, after standing still. The same command works in the chat.
            Setting(flow, width, "I'm stuck",
                "Can't walk out of where you are? Stand still for 10 s out of combat: you're moved to a safe spot close by (or a dungeon's exit). Also /stuck.",
                "Unstick", delegate
                {
                    ValheimMMO.World.Stuck.Start(false);
                    // The stuck request starts before the tabs close, so it runs after the panel
                    // is gone.
                    SettingsTabs.CloseAll();
                });
            Setting(flow, width, "Donate & membership",
                "A one-off donation or a monthly membership helps pay for the server and the next updates. It buys nothing in the game, and the realm stays free for everyone.",
                "Donate", () => ValheimMMO.Social.DonatePage.Open(false));
            // The tip row is shown only when a link is set.
            if (ValheimMMO.Social.KofiLink.Url != null)
                Setting(flow, width, "Tip us on Ko-fi",
                    "A voluntary tip toward development and the server's costs. It buys nothing in the game, and the realm stays free for everyone.",
                    "Ko-fi", () => ValheimMMO.Social.KofiLink.Open(false));

            // Keep the scroll range in line with what the rows actually need.
            UiKit.SetScrollHeight(content, flow.Y + 12f);
            // As in the Keybinds branch, the layout is settled before the saved position is
            // applied.
            Canvas.ForceUpdateCanvases();
            _scroll.verticalNormalizedPosition = _scrollPos;
        }

        /// <summary>
        /// The Keys footer's explanation line (capture or warning), for tests.
        /// </summary>
        public static string Hint { get { return _hint != null ? _hint.text : null; } }

        /// <summary>Key capture is armed.</summary>
        public static bool Capturing { get { return _capture != null; } }


        /// <summary>ValheimMMO's own [Keys] KeyCode settings, sorted by name.</summary>
        private static IEnumerable<ConfigEntry<KeyCode>> KeyEntries()
        {
            // Without loaded settings, this yields nothing, so the key rows and their part of the
            // signature are simply empty.
            if (Plugin.Settings == null) yield break;
            foreach (var entry in Plugin.Settings.OrderBy(k => k.Key.Key))
                if (entry.Key.Section == "Keys" && entry.Value is ConfigEntry<KeyCode> extra) yield return extra;
        }

        /// <summary>ValheimMMO's own [Keys] key-combination settings.</summary>
        private static IEnumerable<ConfigEntry<string>> ComboEntries()
        {
            if (Plugin.Settings == null) yield break;
            // String entries whose key starts with Bar are left out, so they get no row among the
            // combination keys.
            foreach (var entry in Plugin.Settings.OrderBy(k => k.Key.Key))
                if (entry.Key.Section == "Keys" && !entry.Key.Key.StartsWith("Bar") && entry.Value is ConfigEntry<string> key) yield return key;
        }

        private static string Pretty(string key)
        {
            // Puts a space before each capital or digit that follows a lowercase letter or digit;
            // for example, "OpenMap2" becomes "Open Map 2". A capital after a capital stays
            // joined.
            return Regex.Replace(key, "(?<=[a-z0-9])([A-Z0-9])", " $1");
        }

        private static void StartCapture(string id)
        {
            // One thing to listen for at a time: a half-set slot key would be
            // applied to something else by that pass.
            if (ActionBar.Binding) ActionBar.EndBinding();
            // Clicking the armed row again disarms it, while clicking another row moves the
            // capture there.
            _capture = _capture == id ? null : id;
            // Stored so Capture can tell how many frames have passed since arming.
            _captureFrame = Time.frameCount;
            // A new capture hides any note left from the previous one.
            _note = null;
        }

        /// <summary>Captures the pressed key or chord; conflicts go through a confirm step.</summary>
        private static void Capture()
        {
            // Esc cancels; Delete / Backspace clears the capture row.
            if (ZInput.GetKeyDown(KeyCode.Escape, false) || Pad.PadConfig.InUse && ZInput.GetButtonDown("JoyButtonB"))
            {
                // Esc, or the pad's B button while a pad is in use, cancels and leaves a note; the
                // row keeps its old key.
                Note("Cancelled: " + LabelOf(_capture) + " keeps its key.");
                _capture = null;
                return;
            }
            // Valheim rows take one key through PressedSingle, which is true for frame checks once
            // over two frames have passed (armed on frame 100, true from 103). Other rows read a
            // key with modifiers through Pressed.
            bool vanilla = _capture.StartsWith("vk:");
            bool clear = ZInput.GetKeyDown(KeyCode.Delete, false)
                || ZInput.GetKeyDown(KeyCode.Backspace, false);
            var bind = clear ? default(ActionBar.KeyBind)
                : (vanilla ? ActionBar.KeyBind.PressedSingle(Time.frameCount > _captureFrame + 2)
                    : ActionBar.KeyBind.Pressed());
            // Left and right mouse are refused only for ValheimMMO rows, so clicks in the panel
            // are not taken as their key; Valheim rows may bind them.
            if (!clear && (!bind.IsSet || (!vanilla && (bind.Key == KeyCode.Mouse0 || bind.Key == KeyCode.Mouse1))))
                return;   // nothing pressed yet, or a left or right click on a ValheimMMO row
            // A key that Valheim's input has no path for ends the capture with a note, instead of
            // waiting for another key.
            if (!clear && vanilla && VanillaBindings.PathOf(bind.Key) == null)
            {
                Note(ActionBar.KeyName(bind.Key) + " can't be used for Valheim's controls. Pick another key; " + LabelOf(_capture) + " keeps its key.");
                _capture = null;
                return;
            }
            // The capture is disarmed before applying, so while a confirm dialog waits, nothing is
            // armed.
            string id = _capture;
            _capture = null;
            _note = null;
            // cfg and vk rows store single keys, so modifiers are dropped there; Shift+F on a cfg
            // row becomes F. combo and bar rows keep the full chord.
            var finalBind = (id.StartsWith("cfg:") || id.StartsWith("vk:"))
                ? new ActionBar.KeyBind { Key = bind.Key } : bind;   // single keys only
            // A clear from Delete or Backspace writes an unset bind at once, with no conflict
            // check.
            if (!finalBind.IsSet)
            {
                Apply(id, finalBind);
                Note(LabelOf(id) + ": key cleared.");
                return;
            }
            var uses = OurUses(id, finalBind);
            // Plain keys are checked against Valheim's own controls too; with a
            // modifier the action bar's own KeyBind scan is enough.
            var vanillaUses = finalBind.Shift || finalBind.Ctrl || finalBind.Alt ? new List<string>()
                : VanillaKeys.Using(finalBind.Key).Where(x => !id.StartsWith("vk:")
                    || x != VanillaKeys.Label(id.Substring(3))).ToList();
            // With no other holder, the key is written at once; otherwise a dialog lists every
            // holder, ValheimMMO first.
            if (uses.Count == 0 && vanillaUses.Count == 0) { Apply(id, finalBind); return; }
            string key = finalBind.Long;
            string message = key + " is already used by:\n" + string.Join("\n",
                uses.Select(x => "  " + x + " (ValheimMMO)")
                    .Concat(vanillaUses.Select(x => "  " + x + " (Valheim)"))
                    .ToArray()) + "\n\nThose lose the key (in ValheimMMO only: vanilla Valheim keeps its own keys).";
            // The key is written only on confirm, and _built is cleared there because the dialog's
            // button does not go through Setting.
            ConfirmDialog.Show("Key already in use", message.Trim(),
                "Use " + key, () => { Apply(id, finalBind); _built = null; });
        }

        private static void Note(string text)
        {
            _note = text;
            // Unscaled time keeps the 4 s timeout running even while game time is paused or
            // slowed.
            _noteUntil = Time.unscaledTime + 4f;
        }

        /// <summary>A row's name, for confirmations and warnings.</summary>
        private static string LabelOf(string id)
        {
            // A null or empty id reads as "The key".
            if (string.IsNullOrEmpty(id)) return "The key";
            int cut = id.IndexOf(':');
            // Ids split at the first colon; "bar2:3" gives kind bar2 and rest 3, labelled Second
            // action bar slot 4. Without a colon, the kind is the whole id and the rest is empty.
            string kind = cut > 0 ? id.Substring(0, cut) : id;
            string rest = cut > 0 ? id.Substring(cut + 1) : "";
            int i;
            switch (kind)
            {
                // An unparsable slot number shows as slot 0.
                case "bar1": return "Main action bar slot " + (int.TryParse(rest, out i) ? i + 1 : 0);
                case "bar2": return "Second action bar slot " + (int.TryParse(rest, out i) ? i + 1 : 0);
                case "bar3": return "Third action bar slot " + (int.TryParse(rest, out i) ? i + 1 : 0);
                case "bar4": return "Fourth action bar slot " + (int.TryParse(rest, out i) ? i + 1 : 0);
                case "vk": return VanillaKeys.Label(rest);
                // cfg and combo ids both land here and show their config key through Pretty.
                default: return Pretty(rest);
            }
        }

        /// <summary>The footer note: a press hint while capturing, a warning after a refused key.</summary>
        private static void UpdateHint()
        {
            if (_hint == null) return;
            // The Settings tab's hint stays empty. On Keybinds, it shows CaptureHint while armed,
            // otherwise the last note until it expires.
            string text = !KeysPage ? ""
                : _capture != null ? CaptureHint
                : _note != null && Time.unscaledTime < _noteUntil ? _note : "";
            // Text and colour are assigned only on change, so an unchanged frame touches nothing.
            if (_hint.text != text) _hint.text = text;
            var color = _capture != null ? Theme.GoldBright : Theme.TextDim;
            if (_hint.color != color) _hint.color = color;
        }

        /// <summary>Test hook: arm a capture for a row id.</summary>
        public static void TestCapture(string id)
        {
            // Like StartCapture, but it always arms the given id and never toggles it off.
            if (ActionBar.Binding) ActionBar.EndBinding();
            _capture = id;
            // Remember the armed frame, so the key that invoked this test is
            // not captured as the new key.
            _captureFrame = Time.frameCount;
            _note = null;
        }

        /// <summary>
        /// Who else uses this key, as readable names (the row being set is skipped).
        /// </summary>
        private static List<string> OurUses(string id, ActionBar.KeyBind bind)
        {
            // Only a plain single key can match a KeyCode entry. Combination and bar entries are
            // compared as parsed KeyBinds through Same, so chords are matched there.
            var uses = new List<string>();
            if (!bind.Shift && !bind.Ctrl && !bind.Alt)
                foreach (var entry in KeyEntries())
                    if ("cfg:" + entry.Definition.Key != id && entry.Value == bind.Key)
                        uses.Add(Pretty(entry.Definition.Key));
            foreach (var entry in ComboEntries())
                if ("combo:" + entry.Definition.Key != id)
                    if (ActionBar.KeyBind.Parse(entry.Value).Same(bind))
                        uses.Add(Pretty(entry.Definition.Key));
            // Bar ids run bar1 to bar4 while the loop runs 0 to 3, hence b + 1, and slot names are
            // one-based.
            for (int b = 0; b < 4; b++)
                for (int i = 0; i < 10; i++)
                    if ("bar" + (b + 1) + ":" + i != id
                        && ActionBar.KeyBind.Parse(ActionBar.BarKey(b, i)).Same(bind))
                        uses.Add(BarName(b) + " action bar slot " + (i + 1));
            return uses;
        }

        /// <summary>Writes the key, clearing whoever had it before.</summary>
        private static void Apply(string id, ActionBar.KeyBind bind)
        {
            // Every other holder loses the key first, found by the same tests OurUses uses, so
            // confirming clears the ValheimMMO holders the dialog listed.
            if (bind.IsSet && !bind.Shift && !bind.Ctrl && !bind.Alt)
                foreach (var entry in KeyEntries())
                    if ("cfg:" + entry.Definition.Key != id && entry.Value == bind.Key)
                        entry.Value = KeyCode.None;
            // A combination entry that loses the key is stored as an empty string.
            if (bind.IsSet)
                foreach (var entry in ComboEntries())
                    if ("combo:" + entry.Definition.Key != id
                        && ActionBar.KeyBind.Parse(entry.Value).Same(bind))
                        entry.Value = "";
            if (bind.IsSet)
                for (int b = 0; b < 4; b++)
                    for (int i = 0; i < 10; i++)
                        if ("bar" + (b + 1) + ":" + i != id
                            && ActionBar.KeyBind.Parse(ActionBar.BarKey(b, i)).Same(bind))
                            ActionBar.SetBarKey(b, i, default(ActionBar.KeyBind));
            // Valheim's own controls: the one losing its key loses its slot
            // (vanilla Valheim still binds it where its settings did). Chords
            // don't reach ZInput.
            if (bind.IsSet && !bind.Shift && !bind.Ctrl && !bind.Alt)
            {
                // The path is the same for every name, so when the key has no path, no Valheim
                // control is cleared.
                string code = VanillaBindings.PathOf(bind.Key);
                foreach (var name in VanillaBindings.Names())
                    if ("vk:" + name != id && code != null
                        && VanillaKeys.Using(bind.Key).Contains(VanillaKeys.Label(name)))
                        VanillaBindings.Set(name, null);
            }
            // Then the row itself is written: Valheim rows get the key's path, or null when
            // cleared.
            if (id.StartsWith("vk:"))
            {
                VanillaBindings.Set(id.Substring(3), bind.IsSet
                    ? VanillaBindings.PathOf(bind.Key) : null);
                return;
            }
            // A bar id is checked by shape (bar, a digit from 1 to 4, a colon, then the slot), so
            // "bar3:7" sets bar index 2, slot 7.
            if (id.Length > 5 && id.StartsWith("bar") && id[4] == ':' && id[3] >= '1' && id[3] <= '4')
            {
                ActionBar.SetBarKey(id[3] - '1', int.Parse(id.Substring(5)), bind);
                return;
            }
            // Combinations are stored as the bind's saved string, and an unset bind from a clear
            // is saved the same way.
            if (id.StartsWith("combo:"))
            {
                var key = ComboEntries().FirstOrDefault(x => "combo:" + x.Definition.Key == id);
                if (key != null) key.Value = bind.Save();
                return;
            }
            // Anything left is a cfg row, and an id with no matching entry changes nothing.
            var found = KeyEntries().FirstOrDefault(x => "cfg:" + x.Definition.Key == id);
            if (found != null) found.Value = bind.Key;
        }

        private static string BarName(int bar)
        {
            // Any index outside 0 to 2 is named Fourth.
            switch (bar)
            {
                case 0: return "Main";
                case 1: return "Second";
                case 2: return "Third";
                default: return "Fourth";
            }
        }

        private static void ActionBarSettings(Flow flow, float width)
        {
            // "Move action bars" appears only when at least one of bars 2 to 4 is on; the main bar
            // has no layout rows here.
            bool anyBarOn = false;
            for (int i = 1; i < 4; i++)
            {
                // A copy for the closures, since the for-loop variable is shared by all of them.
                int b = i;
                string name = BarName(b) + " action bar";
                Setting(flow, width, name,
                    b == 1 ? "A second bar for anything you like: abilities, food, meads, trinkets. Off until you turn it on. Its keys are yours to choose (Keybinds tab)."
                           : "Another bar of ten slots, off until you turn it on. Its keys are yours to choose (Keybinds tab).",
                    ActionBar.BarEnabled(b) ? "On" : "Off", () => ActionBar.SetBarEnabled(b, !ActionBar.BarEnabled(b)));
                if (ActionBar.BarEnabled(b))
                {
                    anyBarOn = true;
                    Setting(flow, width, name + " direction", "A row along the screen, or a column down it.",
                        ActionBar.BarVertical(b) ? "Vertical" : "Horizontal", () => ActionBar.SetBarVertical(b, !ActionBar.BarVertical(b)));
                    // The scale is shown as a whole percent; a scale of 1.25 shows 125%.
                    Setting(flow, width, name + " size", "How big the bar is, 50% to 150%.",
                        Mathf.RoundToInt(ActionBar.BarScale(b) * 100f) + "%", () => ActionBar.CycleBarScale(b));
                    Setting(flow, width, name + " lock", "A locked bar can't be dragged, turned or scaled while you move the bars.",
                        ActionBar.BarLocked(b) ? "Locked" : "Unlocked", () => ActionBar.SetBarLocked(b, !ActionBar.BarLocked(b)));
                    // "Reset layout" appears only once the bar has been moved from its default.
                    if (ActionBar.BarMoved(b))
                        Setting(flow, width, name + " reset layout", "Back to the default place, size and direction.",
                            "Reset", () => ActionBar.ResetBarLayout(b));
                }
            }
            if (anyBarOn)
                Setting(flow, width, "Move action bars", "Drag the extra bars where you want them. They snap to the screen and each other (hold Alt to place freely). Esc or Done saves.",
                    "Move", () => { SettingsTabs.CloseAll(); ActionBar.StartEdit(); });
        }

        private static void BarKeys(Flow flow, float width, string name, string prefix,
            Func<int, string> label)
        {
            // The row is kept when the search hits the bar's name or the shared phrase "action bar
            // slot keys".
            if (!Matches(name, "action bar slot keys")) return;
            var row = flow.Row(72f, false);
            UiKit.RowText(row, name, TextStyle.BodyBold, 18f, 220f, Theme.Text, false, 26f, 16f);
            UiKit.RowText(row, "Click a slot, then press a key.", TextStyle.Small, 18f, 220f, Theme.TextDim,
                false, 36f, -14f);
            float x = 250f;
            // The ten slots share what is left after 260 px, with 4 px gaps, capped at 52 px; a
            // width of 700 gives (700 - 260) / 10 - 4 = 40 px.
            float size = Mathf.Min(52f, (width - 260f) / 10f - 4f);
            for (int i = 0; i < 10; i++)
            {
                string id = prefix + ":" + i;
                // An armed slot shows "..." in the danger style, and an empty or null label shows
                // "-".
                string text = _capture == id ? "..." : (label(i) is string s && s.Length > 0 ? s : "-");
                UiKit.Button(row, text, _capture == id ? ButtonKind.Danger : ButtonKind.Secondary,
                    new Vector2(0f, 0.5f), new Vector2(x + i * (size + 4f) + size / 2f, 0f), size,
                    () => StartCapture(id), true, true);
            }
        }

        private static void DiscordSettings(Flow flow, float width)
        {
            // Privacy rows come first; the linked-account section below depends on the realm's
            // reply.
            Header(flow, "Privacy");
            Setting(flow, width, "Streamer mode",
                "For streaming: you're hidden from /who, friends don't see your zone, only friends, guild and party can whisper, mail, friend or invite you, and addresses, account ids and Discord names are hidden on screen.",
                ValheimMMO.Social.StreamerMode.On ? "On" : "Off",
                ValheimMMO.Social.StreamerMode.Toggle);
            // The digest row appears only where RealmDigest says it is shown here.
            if (ValheimMMO.Server.RealmDigest.ShownHere)
                Setting(flow, width, "Name me in the weekly digest",
                    "The realm's Monday digest may name you in \"Heroes of the week\" (first boss kill, fastest dungeon run). Off: only numbers are posted, never your name.",
                    ValheimMMO.Server.RealmDigest.NameMe ? "On" : "Off",
                    ValheimMMO.Server.RealmDigest.ToggleNameMe);
            Setting(flow, width, "Show me to my Steam friends",
                "The realm list tells your Steam friends that you play on a realm and whether you're online (never where). Off: realms say nothing about you.",
                ValheimMMO.Server.RealmFriends.Visible ? "On" : "Off",
                ValheimMMO.Server.RealmFriends.ToggleVisible);
            Setting(flow, width, "...with my character's name",
                "Your Steam friends also see the name of the character you're playing.",
                ValheimMMO.Server.RealmFriends.ShowName ? "On" : "Off",
                ValheimMMO.Server.RealmFriends.ToggleShowName);
            Header(flow, "Discord");
            Setting(flow, width, "Rich Presence",
                "Your Discord profile shows your level, class, zone and group while you play (needs the Discord app on this computer).",
                ValheimMMO.Social.DiscordPresence.Enabled ? "On" : "Off", ValheimMMO.Social.DiscordPresence.Toggle);
            var view = ValheimMMO.Social.DiscordLinkClient.View;
            // Until the realm has answered, only a note shows, and the three realm-side rows are
            // left out.
            if (view == null)
            {
                flow.Text("Voice channels and privacy: on a realm, once it has answered.",
                    TextStyle.Small, Theme.TextMuted, TextAnchor.UpperLeft, 24f, 6f);
                return;
            }
            // At most one note shows, and the three rows follow it whether or not the account is
            // known or linked.
            if (!view.Known)
                flow.Text("The realm can't reach Discord right now; your choices below are kept on the realm anyway.",
                    TextStyle.Small, Theme.TextMuted, TextAnchor.UpperLeft, 24f, 6f);
            else if (!view.Linked)
                flow.Text("Link your Discord account on the website (Account page) for party and guild voice channels.",
                    TextStyle.Small, Theme.TextMuted, TextAnchor.UpperLeft, 24f, 6f);
            Setting(flow, width, "Party and guild voice",
                "With 2+ linked members online, your party and guild get a private voice channel on the realm's Discord.",
                view.Voice ? "On" : "Off", () => ValheimMMO.Social.DiscordLinkClient.Set("voice", !view.Voice));
            Setting(flow, width, "Show my Discord name to friends",
                "Your friends list entry shows your Discord display name. Off: they only see that you linked Discord.",
                view.ShowName ? "On" : "Off", () => ValheimMMO.Social.DiscordLinkClient.Set("showname", !view.ShowName));
            Setting(flow, width, "List me in Find friends",
                "Players who linked Discord can find you (with your Discord name) in the friends window, also while you're offline.",
                view.Findable ? "On" : "Off", () => ValheimMMO.Social.DiscordLinkClient.Set("findable", !view.Findable));
        }

        private static void BuildFooter()
        {
            // The footer is marked current before it is built, so Tick does not rebuild it on the
            // next frame.
            _footerFor = _pageKeys;
            // The search field is made anew and empty, so the filter goes too.
            _search = "";
            for (int i = _footerArea.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_footerArea.GetChild(i).gameObject);
            // Every edit trims the text and clears _built, and the search text is also part of the
            // signature, so the list rebuilds on the next Tick.
            UiKit.Input(_footerArea,
                    KeysPage ? "Search keys (e.g. jump, target, loot)..." : "Search ValheimMMO settings...",
                    "", new Vector2(0f, 0.5f), new Vector2(224f, 0f), 420f)
                .onValueChanged.AddListener(v => { _search = (v ?? "").Trim(); _built = null; });
            _hint = UiKit.Fill(UiKit.Stretch("Hint", _footerArea, 450f, 0f, 14f, 0f), "",
                TextStyle.BodyBold, Theme.TextDim, TextAnchor.MiddleLeft);
            // The hint wraps, and UpdateHint fills it in at once, so a new footer shows the
            // current hint on its first frame.
            _hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            UpdateHint();
        }

        private static void Header(Flow flow, string text)
        {
            // During a search, section headers are dropped, leaving only the matching rows.
            if (!Searching) flow.Header(text);
        }

        /// <summary>A named control row in the Valheim-options-style list.</summary>
        private static void Setting(Flow flow, float width, string name, string help,
            string value, Action onClick)
        {
            // The search also looks at the shown value, so searching "Off" lists every row whose
            // value reads Off.
            if (!Matches(name, help, value)) return;
            var row = flow.Row(72f, false);
            // Name and help share a column of width minus 220 px, with the help text below the
            // name.
            UiKit.RowText(row, name, TextStyle.BodyBold, 18f, width - 220f, Theme.Text, false, 26f, 16f);
            UiKit.OneLine(UiKit.RowText(row, help, TextStyle.Small, 18f, width - 220f, Theme.TextDim,
                false, 36f, -14f), 3);
            // The button runs the row's action and then clears _built, so every row click leads to
            // a rebuild on the next Tick.
            UiKit.Button(row, value, ButtonKind.Secondary, new Vector2(1f, 0.5f), new Vector2(-90f, 0f), 150f,
                () => { onClick(); _built = null; }, true, false);
        }
    }
}
