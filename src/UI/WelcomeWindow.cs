/*
 * Shows a welcome guide once per character, and again on demand through the /welcome console
 * command. Tick runs repeatedly and waits until there is a local player without the seen flag, at
 * level 5 or below, not in the intro, not teleporting, and with a Hud. It then waits three more
 * seconds; any failed check during the wait resets the timer. When the timer ends, Tick stores the
 * seen flag in the player's custom data before opening. Open rebuilds the content each time, so
 * the key labels show the current bindings.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.WowHud;
using ValheimMMO.Social;
using ValheimMMO.World;

namespace ValheimMMO.UI
{
    public static class WelcomeWindow
    {
        private static UiWindow _win;
        /// <summary>
        /// The key is stored in the player's m_customData. Its presence alone marks the guide as
        /// seen; the stored value is never read.
        /// </summary>
        private const string KeySeen = "ValheimMMO.Welcomed";
        private const float Width = 680f;
        private const float Height = 800f;

        // when the player became ready to be welcomed (state stabilized), to be shown a beat
        private static float _readyAt = -1f;

        public static bool IsOpen => _win != null && _win.IsOpen;

        /// <summary>
        /// The command opens the guide at any time, whether or not the seen flag is set.
        /// </summary>
        public static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("welcome", "- the welcome guide again (first steps, quests, keys)", (Terminal.ConsoleEventArgs args) =>
            {
                Open();
            });
        }

        /// <summary>Once per character (unless already levelled), show the welcome guide a beat
        /// after they've appeared, so it follows the starting-class window and the loading.</summary>
        public static void Tick()
        {
            // While the guide is open, Tick only watches for Esc. The ready timer is left as is.
            if (IsOpen)
            {
                if (UiKit.EscPressed()) Close();
                return;
            }
            Player player = Player.m_localPlayer;
            // Players already above level 5 never get the automatic guide. The timer resets so it
            // starts fresh whenever the checks pass again.
            if (player == null || player.m_customData.ContainsKey(KeySeen) || ProgressionData.Get(player).Level > 5)
            { _readyAt = -1f; return; }
            if (Game.instance == null || Game.instance.InIntro(true) || player.IsTeleporting() || Hud.instance == null)
            { _readyAt = -1f; return; }

            // The first tick that passes every check sets a deadline three seconds ahead. For
            // example, checks passing at Time.time 10 open the guide on the first tick at or after
            // 13.
            if (_readyAt < 0f) { _readyAt = Time.time + 3f; return; }
            if (Time.time < _readyAt) return;

            player.m_customData[KeySeen] = "1"; // mark as seen, character-local
            Open();
        }

        public static void Open()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("Welcome", Width, Height, Close);

            string cls = ClassRegistry.Of(player)?.Name;
            // Shows "Name, Class" when the player has a class with a non-empty name, and the bare
            // name otherwise.
            _win.SetTitle("Welcome to ValheimMMO", string.IsNullOrEmpty(cls) ? player.GetPlayerName() : player.GetPlayerName() + ", " + cls);
            // Content is built before Open so the window appears already filled.
            Build();
            _win.Open();
        }

        public static void Close()
        {
            if (IsOpen) _win.Close();
        }

        private static void Build()
        {
            // A null config entry and an unbound key both become KeyCode.None, which renders as a
            // grey "no key".
            string K(ConfigEntry<KeyCode> e) => K2(e?.Value ?? KeyCode.None);
            string K2(KeyCode k) => k == KeyCode.None ? "<color=#9d9d9d>no key</color>" : "<b>" + ActionBar.KeyLabel(k) + "</b>";
            Flow flow = new Flow(_win.NewContent(), 0f, 0f, 0f);

            flow.Header("Your first steps");
            Para(flow, "The Valkyries left you at the Meadows Camp. Find <b>Sigrun</b>, the Elder, by the great fire: follow the <color=#ffd47a>gold marker</color> on your minimap and the line under your quest on the right.", 66f);
            Para(flow, "She will show you around the camp: your class trainer, the Quartermaster and the Huntmaster. Then the camp has work for you.", 46f);
            Para(flow, "A small <b>First steps</b> tracker on the left walks you through your spellbook, your Hearthstone, shops, the bank and post, professions and wards. It ticks itself off as you go. Its x hides it; Settings can turn it and the tip cards off.", 66f);

            flow.Header("Quests");
            Para(flow, "<color=#ffd47a><b>!</b></color> over someone (and on the map): a new quest.   <color=#ffd47a><b>?</b></color>: a quest to hand in.", 26f);
            Para(flow, "Your quests are listed on the right with where to go next. <color=#f0503c>Red</color> and <color=#66e05a>green</color> dots on the minimap are the creatures and plants they need.", 46f);

            flow.Header("Keys");
            // The 70-pixel height covers the three lines split by \n. Adding bindings may need a
            // larger height.
            Para(flow, K(Plugin.PanelKey) + " character and gear · " + K(Plugin.SpellbookKey) + " spellbook · <b>1-0</b> action bar · " + K(Plugin.MasteryKey) + " mastery\n" + K(Plugin.PartyKey) + " party · " + K(Plugin.FriendsKey) + " friends · " + K(Plugin.GuildKey) + " guild · " + K2(BgClient.Key) + " battlegrounds · " + K(Plugin.LootTakeAllKey) + " take loot\n" + K2(DeathSystem.ReviveKey) + " revive as a spirit · <b>" + BugReportWindow.Key.Long + "</b> report a bug · <b>/mmohelp</b> all chat commands", 70f);

            flow.Header("Dying");
            Para(flow, "You keep your items. You rise as a spirit nearby: walk back to your body and revive there, or accept Valkyrie's mercy (" + K2(DeathSystem.ReviveKey) + ") for a short weakness.", 46f);

            _win.NewFooter();
            _win.FooterText("Open this again with /welcome. How things work: Adventure Guide (" + AdventureGuidePanel.KeyLabel + "), How it works", Theme.TextMuted);
            _win.FooterButton("Let's go", ButtonKind.Primary, Close);
        }

        /// <summary>
        /// The caller picks each paragraph's height. Rich text is enabled so the &lt;b&gt; and
        /// &lt;color&gt; tags render, and wrapping keeps long lines inside the window width.
        /// </summary>
        private static void Para(Flow flow, string text, float height)
        {
            Text t = flow.Text(text, TextStyle.Body, Theme.Text, TextAnchor.UpperLeft, height, 6f);
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
        }
    }
}
