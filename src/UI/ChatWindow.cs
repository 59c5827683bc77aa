using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Social;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The chat window's contents: the lines ChatClient hands it (one per channel message) and
    /// the game's own chat lines, shown in the game's chat output filtered by the selected tab
    /// (General shows everything), fading after VisibleSeconds unless the chat line is open.
    /// A row of tabs sits on the window's top strip (ChatLayout pins it). Plain text typed in the
    /// chat line goes to ChatClient's input channel; Tab in the line cycles that channel;
    /// /commands run as before. Clicking a player's name opens the name menu.
    /// </summary>
    [HarmonyPatch]
    public static class ChatWindow
    {
        /// <summary>One shown line: its channel, rich text, the player it links to and when it came.</summary>
        public class Entry
        {
            public string Channel;
            public string Text;
            public string Name;
            public float Time;
            public DateTime At;
        }

        public const int MaxEntries = 300;
        public const string LinkPrefix = "vmmo-name:";

        /// <summary>Tabs in bar order, and the channels each shows (General: every channel).</summary>
        public static readonly string[] Tabs = { "general", "global", "trade", "zone", "guild", "party", "whispers", "custom" };
        private static readonly Dictionary<string, string[]> TabChannels = new Dictionary<string, string[]>
        {
            { "global", new[] { "global" } },
            { "trade", new[] { "trade" } },
            { "zone", new[] { "zone", "lfg" } },
            { "guild", new[] { "guild", "officer" } },
            { "party", new[] { "party", "raid" } },
            { "whispers", new[] { "whisper" } },
        };

        /// <summary>Every line, oldest first (the newest MaxEntries).</summary>
        public static readonly List<Entry> Entries = new List<Entry>();

        /// <summary>Show the time before every chat line (ClientOptions lists it).</summary>
        public static ConfigEntry<bool> _timestamps;
        private static ConfigEntry<string> _tab;
        private static ConfigEntry<string> _custom;
        private static ConfigEntry<float> _visible;
        private static float _visibleUnbound = 20f;

        /// <summary>The tab bar, once built on the chat's canvas; ChatLayout pins it to the window.</summary>
        public static RectTransform TabBar { get; private set; }
        private static readonly Dictionary<string, Button> TabButtons = new Dictionary<string, Button>();
        private static string _barFor;

        /// <summary>True from OpenInputNextFrame until the line has been opened.</summary>
        public static bool Reopening { get; private set; }
        private static int _openAtFrame = -1;

        /// <summary>A whisper conversation with one player, shown in the Whispers tab until another tab is picked.</summary>
        private static string _conversation;
        private static string _rendered;
        private static bool _dirty = true;

        private static readonly AccessTools.FieldRef<Chat, float> HideTimer = AccessTools.FieldRefAccess<Chat, float>("m_hideTimer");

        public static void Bind(ConfigFile config)
        {
            _timestamps = config.Bind("Chat", "Timestamps", false, "Show the time before every chat line");
            _tab = config.Bind("Chat", "Tab", "general", "The chat tab shown: " + string.Join(", ", Tabs));
            _custom = config.Bind("Chat", "CustomTab", "global,trade,guild,party", "The channels the Custom chat tab shows (comma separated)");
            _visible = config.Bind("Chat", "VisibleSeconds", 20f, "Seconds a chat line stays up after it arrives while the chat line is closed");
            _timestamps.SettingChanged += delegate { _dirty = true; };
            _tab.SettingChanged += delegate { _dirty = true; };
            _custom.SettingChanged += delegate { _dirty = true; };
        }

        /// <summary>Seconds a line stays up while the chat line is closed.</summary>
        public static float VisibleSeconds
        {
            get { return _visible != null ? _visible.Value : _visibleUnbound; }
            set
            {
                float v = Mathf.Clamp(value, 1f, 600f);
                if (_visible != null) _visible.Value = v; else _visibleUnbound = v;
                _dirty = true;
            }
        }

        /// <summary>The selected tab; an unknown saved value reads as general.</summary>
        public static string Tab
        {
            get
            {
                string t = (_tab?.Value ?? "general").Trim().ToLowerInvariant();
                return Array.IndexOf(Tabs, t) >= 0 ? t : "general";
            }
        }

        /// <summary>The channels of the Custom tab.</summary>
        public static string[] CustomChannels
        {
            get
            {
                return (_custom?.Value ?? "").Split(',').Select(c => ChatChannels.Parse(c.Trim()) ?? c.Trim().ToLowerInvariant())
                    .Where(c => c.Length > 0).Distinct().ToArray();
            }
        }

        /// <summary>A player's name as a link: clicking it opens the name menu.</summary>
        public static string NameLink(string name)
        {
            if (string.IsNullOrEmpty(name)) return name ?? "";
            return "<link=\"" + LinkPrefix + name + "\">" + name + "</link>";
        }

        /// <summary>A line from ChatClient: its channel, its rich text and the player it is about (whispers).</summary>
        public static void Add(string channel, string rich, string name)
        {
            Entries.Add(new Entry { Channel = channel ?? "system", Text = rich ?? "", Name = name, Time = Time.time, At = DateTime.Now });
            if (Entries.Count > MaxEntries) Entries.RemoveRange(0, Entries.Count - MaxEntries);
            _dirty = true;
            Chat chat = Chat.instance;
            // A new line brings the window back, as the game's own lines do.
            if (chat != null && ShowsChannel(Tab, channel))
            {
                HideTimer(chat) = 0f;
                Rerender();
            }
        }

        /// <summary>Does the tab show lines of this channel? System lines show on every tab.</summary>
        public static bool ShowsChannel(string tab, string channel)
        {
            if (tab == "general" || channel == "system" || channel == null) return true;
            if (tab == "custom") return CustomChannels.Contains(channel);
            return TabChannels.TryGetValue(tab, out string[] chans) && chans.Contains(channel);
        }

        private static bool Shows(Entry e)
        {
            if (_conversation != null)
                return e.Channel == "whisper" && string.Equals(e.Name, _conversation, StringComparison.OrdinalIgnoreCase);
            return ShowsChannel(Tab, e.Channel);
        }

        public static void SelectTab(string tab)
        {
            string t = (tab ?? "").Trim().ToLowerInvariant();
            if (Array.IndexOf(Tabs, t) < 0) return;
            _conversation = null;
            if (_tab != null) _tab.Value = t;
            _dirty = true;
            Rerender();
        }

        /// <summary>/chattab: pick a tab; "custom a,b" also sets the Custom tab's channels. Returns what to tell the player.</summary>
        public static string SetTabCommand(string tab, string channels)
        {
            string t = (tab ?? "").Trim().ToLowerInvariant();
            if (Array.IndexOf(Tabs, t) < 0) return "No chat tab '" + tab + "'. Tabs: " + string.Join(", ", Tabs);
            if (t == "custom" && !string.IsNullOrEmpty(channels))
            {
                var known = new List<string>();
                var unknown = new List<string>();
                foreach (string word in channels.Split(',').Select(w => w.Trim()).Where(w => w.Length > 0))
                {
                    string id = ChatChannels.Parse(word) ?? ChatChannels.Get(word.ToLowerInvariant())?.Id;
                    if (id == null) unknown.Add(word); else if (!known.Contains(id)) known.Add(id);
                }
                if (known.Count == 0) return "No chat channels in '" + channels + "'.";
                if (_custom != null) _custom.Value = string.Join(",", known.ToArray());
                SelectTab(t);
                return "Custom chat tab: " + string.Join(", ", known.Select(ChatChannels.LabelOf).ToArray())
                    + (unknown.Count > 0 ? " (unknown: " + string.Join(", ", unknown.ToArray()) + ")" : "");
            }
            SelectTab(t);
            return "Chat tab: " + Label(t);
        }

        /// <summary>Only whispers with this player, in the Whispers tab.</summary>
        public static void ShowConversation(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            if (_tab != null) _tab.Value = "whispers";
            _conversation = name;
            _dirty = true;
            Chat chat = Chat.instance;
            if (chat != null && chat.m_chatWindow != null)
            {
                chat.m_chatWindow.gameObject.SetActive(true);
                HideTimer(chat) = 0f;
            }
            Rerender();
        }

        public static string Label(string tab)
        {
            return string.IsNullOrEmpty(tab) ? "" : char.ToUpperInvariant(tab[0]) + tab.Substring(1);
        }

        /// <summary>Opens the chat line for typing.</summary>
        public static void OpenInput()
        {
            Reopening = false;
            _openAtFrame = -1;
            Chat chat = Chat.instance;
            if (chat == null || chat.m_input == null) return;
            HideTimer(chat) = 0f;
            if (chat.m_chatWindow != null) chat.m_chatWindow.gameObject.SetActive(true);
            chat.m_input.gameObject.SetActive(true);
            chat.m_input.ActivateInputField();
            chat.m_input.MoveTextEnd(false);
            _dirty = true;
        }

        /// <summary>Opens the chat line on the next frame (a click that closed a menu must not reach it).</summary>
        public static void OpenInputNextFrame()
        {
            Reopening = true;
            _openAtFrame = Time.frameCount + 1;
        }

        /// <summary>Layout editing shows every line so the window can be sized to them.</summary>
        public static void OnEditStarted()
        {
            Chat chat = Chat.instance;
            if (chat == null) return;
            HideTimer(chat) = 0f;
            if (chat.m_chatWindow != null) chat.m_chatWindow.gameObject.SetActive(true);
            _dirty = true;
            Rerender();
        }

        /// <summary>Writes the shown lines into the game's chat output again.</summary>
        public static void Rerender()
        {
            Chat chat = Chat.instance;
            if (chat == null || chat.m_output == null) return;
            bool all = chat.HasFocus() || ChatLayout.Editing || Reopening;
            float now = Time.time;
            var lines = new List<string>();
            foreach (Entry e in Entries)
            {
                if (!Shows(e)) continue;
                if (!all && now - e.Time > VisibleSeconds) continue;
                lines.Add(Line(e));
            }
            int max = Mathf.Max(1, chat.m_maxVisibleBufferLength);
            if (lines.Count > max) lines.RemoveRange(0, lines.Count - max);
            string text = string.Join("\n", lines.ToArray());
            _dirty = false;
            if (text == _rendered && chat.m_output.text == text) return;
            _rendered = text;
            chat.m_output.text = text;
        }

        private static string Line(Entry e)
        {
            bool stamp = _timestamps != null && _timestamps.Value;
            return stamp ? "<color=#9d9d9d>[" + e.At.ToString("HH:mm") + "]</color> " + e.Text : e.Text;
        }

        public static void Tick()
        {
            Chat chat = Chat.instance;
            if (chat == null)
            {
                TabBar = null;
                TabButtons.Clear();
                _barFor = null;
                return;
            }
            if (Reopening && Time.frameCount >= _openAtFrame) OpenInput();
            EnsureTabBar(chat);
            if (chat.HasFocus())
            {
                HideTimer(chat) = 0f;
                // Tab in the chat line: the next channel you can talk in.
                if (ZInput.GetKeyDown(KeyCode.Tab, false)) { ChatClient.CycleInput(ZInput.GetKey(KeyCode.LeftShift, false) ? -1 : 1); ShowInputLabel(chat); }
                if (UiKit.EscPressed()) _conversation = null;
            }
            ShowInputLabel(chat);
            ClickNames(chat);
            // Lines age out one by one, so the shown set is worked out again every frame; writing
            // happens only when it changed.
            Rerender();
            if (TabBar != null) TabBar.gameObject.SetActive(chat.m_chatWindow == null || chat.m_chatWindow.gameObject.activeInHierarchy);
        }

        // The chat line's empty hint names where plain text goes ("Say", "Guild", "To Ann").
        private static void ShowInputLabel(Chat chat)
        {
            if (chat.m_input == null || !(chat.m_input.placeholder is TMP_Text hint)) return;
            string want = ChatClient.InputLabel + ":";
            if (hint.text != want) hint.text = want;
        }

        // A click on a player's name link opens the name menu.
        private static void ClickNames(Chat chat)
        {
            if (chat.m_output == null || !Input.GetMouseButtonDown(0)) return;
            Canvas canvas = chat.m_output.canvas;
            Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            int link = TMP_TextUtilities.FindIntersectingLink(chat.m_output, ZInput.pointerPosition, cam);
            if (link < 0 || link >= chat.m_output.textInfo.linkCount) return;
            string id = chat.m_output.textInfo.linkInfo[link].GetLinkID();
            if (id != null && id.StartsWith(LinkPrefix, StringComparison.Ordinal))
                ChatNameMenu.Show(id.Substring(LinkPrefix.Length));
        }

        // The row of tab buttons, "ValheimMMO_ChatTabs" on the plug-in's canvas (MapBig and
        // ChatLayout find it there by name), rebuilt when the selected tab changes so the active
        // one is lit.
        private static void EnsureTabBar(Chat chat)
        {
            if (chat.m_chatWindow == null || !(UiKit.Canvas is RectTransform parent)) return;
            string key = chat.GetInstanceID() + "|" + Tab + "|" + (_conversation ?? "");
            if (TabBar != null && _barFor == key) return;
            if (TabBar != null) UnityEngine.Object.Destroy(TabBar.gameObject);
            TabButtons.Clear();
            _barFor = key;
            const float w = 74f, h = 26f;
            TabBar = UiKit.Rect("ValheimMMO_ChatTabs", parent, new Vector2(0f, 0f), Vector2.zero, new Vector2(w * Tabs.Length, h), Vector2.zero);
            for (int i = 0; i < Tabs.Length; i++)
            {
                string tab = Tabs[i];
                bool on = _conversation == null ? tab == Tab : tab == "whispers";
                Button b = UiKit.Button(TabBar, Label(tab), on ? ButtonKind.Primary : ButtonKind.Secondary,
                    delegate { SelectTab(tab); }, true, true, w - 2f);
                UiKit.Place((RectTransform)b.transform, new Vector2(0f, 0f), new Vector2(i * w, 0f), new Vector2(w - 2f, h), Vector2.zero);
                TabButtons[tab] = b;
            }
        }

        /// <summary>Test rig: types a line into the chat line and presses Tab so many times.</summary>
        public static void TypeAndTab(string text, int tabs)
        {
            Chat chat = Chat.instance;
            if (chat != null && chat.m_input != null) chat.m_input.text = text ?? "";
            for (int i = 0; i < tabs; i++) ChatClient.CycleInput(1);
            if (chat != null) ShowInputLabel(chat);
        }

        /// <summary>Test rig: clicks a tab, with the chat line open or closed; returns what the window then shows.</summary>
        public static object PressTab(string tab, bool focused)
        {
            string typed = Chat.instance?.m_input?.text ?? "";
            SelectTab(tab);
            // Clicking a tab while typing keeps the line and its text.
            if (focused) OpenInput();
            return new { tab = Tab, focused = Chat.instance != null && Chat.instance.HasFocus(), typed = Chat.instance?.m_input?.text ?? typed, input = ChatClient.InputChannel };
        }

        /// <summary>Test rig: the window as shown: tab, settings and the last lines of the tab.</summary>
        public static object State(int count)
        {
            var shown = Entries.Where(Shows).ToList();
            return new
            {
                tab = Tab,
                tabs = Tabs,
                custom = CustomChannels,
                conversation = _conversation,
                visibleSeconds = VisibleSeconds,
                timestamps = _timestamps != null && _timestamps.Value,
                input = ChatClient.InputChannel,
                inputLabel = ChatClient.InputLabel,
                tabBar = TabBar != null,
                lines = shown.Skip(Math.Max(0, shown.Count - Math.Max(0, count))).Select(e => new { channel = e.Channel, text = e.Text, name = e.Name }).ToArray(),
                rendered = _rendered
            };
        }

        /// <summary>The game's own chat lines (say, shouts, notices) join the window as say/system lines.</summary>
        [HarmonyPatch(typeof(Terminal), "AddString", typeof(string))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        private static void Terminal_AddString(Terminal __instance, string text)
        {
            if (!(__instance is Chat)) return;
            Entries.Add(new Entry { Channel = "say", Text = text ?? "", Time = Time.time, At = DateTime.Now });
            if (Entries.Count > MaxEntries) Entries.RemoveRange(0, Entries.Count - MaxEntries);
            Rerender();
        }

        /// <summary>
        /// Plain text typed in the chat line goes to the input channel (say, global, guild...);
        /// /commands go on to the game. Runs after ItemLinks has put its link tokens in the line.
        /// </summary>
        [HarmonyPatch(typeof(Chat), "InputText")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool Chat_InputText(Chat __instance)
        {
            if (__instance.m_input == null) return true;
            string text = __instance.m_input.text ?? "";
            if (text.Trim().Length == 0 || text.TrimStart().StartsWith("/")) return true;
            string channel = ChatClient.InputChannel;
            // Say goes the game's own way, so the words still float over the speaker's head.
            if (channel == "say") return true;
            ChatClient.Send(channel, text, channel == "whisper" ? ChatClient.WhisperTarget : null);
            __instance.m_input.text = "";
            return false;
        }
    }
}
