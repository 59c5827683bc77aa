/*
 * Builds the vault's three panels (treasury copper, log and rank rights) from the latest views
 * held by GuildBankClient, and sends the player's actions back through GuildBankClient calls. Each
 * Open method creates its window if it is missing or no longer alive, opens it, then builds its
 * content. Refresh rebuilds whichever panels are open when a new view arrives, and Tick closes
 * them all once the vault itself is closed. The log filters live in static fields and go out with
 * every log request. The rights panel edits a copied draft that survives rebuilds until it is
 * saved, undone or the window is closed.
 */
using ValheimMMO.UI;
using UnityEngine;
using Newtonsoft.Json;
using System;
using TMPro;
using System.Linq;
using System.Collections.Generic;
using static ValheimMMO.Currency.Economy;
using UnityEngine.UI;

namespace ValheimMMO.Guilds
{
    /// <summary>The three panels of the bank: the copper one, the log, and the managing one.</summary>
    public static class GuildVaultWindows
    {
        /// <summary>
        /// Windows are created on first open and reused afterwards, so each is null until then.
        /// </summary>
        private static UiWindow _copper, _log, _manage;
        /// <summary>
        /// Kept between rebuilds so an amount being typed carries into the rebuilt copper panel.
        /// </summary>
        private static MoneyField _amount;
        /// <summary>
        /// Zero-based page sent with each log request.
        /// </summary>
        private static int _logPage;
        /// <summary>
        /// Position in the log view's Members; -1 stands for everyone.
        /// </summary>
        private static int _logMember = -1;
        /// <summary>
        /// A tab index value taken from TabIndexes, not a position in it; -1 stands for all tabs.
        /// </summary>
        private static int _logTab = -1;
        private static bool _logMoney;
        /// <summary>
        /// Position in View.Tabs whose rights the manage panel shows.
        /// </summary>
        private static int _rightsTab;
        /// <summary>
        /// Rights being edited. Null means the next build copies them from the view.
        /// </summary>
        private static List<RankRights> _draft;

        private static bool Open(UiWindow w) => w != null && w.IsOpen;

        /// <summary>When the vault is no longer open, the panels go.</summary>
        public static void Tick()
        {
            // GuildBankClient is only checked while at least one panel is open.
            if (Open(_copper) || Open(_log) || Open(_manage))
                if (!GuildBankClient.IsOpen) CloseAll();
        }

        public static void CloseAll()
        {
            if (Open(_copper)) _copper.Close();
            if (Open(_log)) _log.Close();
            if (Open(_manage)) _manage.Close();
        }

        /// <summary>A fresh view came in, so the panels that are open are built again.</summary>
        public static void Refresh()
        {
            if (Open(_copper)) BuildCopper();
            if (Open(_log)) BuildLog();
            // The manage panel is skipped while a draft exists, so a new view does not wipe
            // unsaved edits.
            if (Open(_manage) && _draft == null) BuildManage();
        }

        // =================================================================== copper

        private static readonly List<InputField> TabNames = new List<InputField>();

        public static void OpenCopper()
        {
            // A window that exists but is no longer alive is created again.
            if (_copper == null || !_copper.Alive)
                _copper = UiWindow.Create("GuildVaultCopper", 460f, 330f, () => _copper.Close());
            _copper.Open();
            BuildCopper();
        }

        private static void BuildCopper()
        {
            GuildVaultView v = GuildBankClient.View;
            // With no view yet, it returns before NewContent, so whatever content the window held
            // stays.
            if (v == null) return;
            _copper.SetTitle("Guild treasury", v.Guild);

            RectTransform box = _copper.NewContent();
            Flow flow = new Flow(box, 0f, 0f, 0f);

            flow.KeyValue("In the treasury", Format(v.Gold), null, 24f);
            // Shows 0 when there is no local player.
            flow.KeyValue("Your money", Format(Player.m_localPlayer != null ? Currency.Gold.Get(Player.m_localPlayer) : 0L), null, 24f);
            flow.Space(12f);

            // Carries over the previous field's value; 0 on the first build.
            long start = _amount != null ? _amount.Value : 0L;
            // Placed at the current flow.Y, under the two lines above. The Space(48f) after it
            // reserves the field's height in the flow.
            _amount = MoneyField.Create(box, start, new Vector2(0f, 1f), new Vector2(0f, -flow.Y), _copper.ContentWidth);
            _amount.Root.pivot = new Vector2(0f, 1f);
            flow.Space(48f);

            flow.Intro("Copper you take out comes to your mailbox.", GuildBankClient.AllowanceText(v), 8f);

            _copper.NewFooter();
            // Take out is enabled by any nonzero CopperLeft, negative included, and only once
            // ProbationLeft has reached zero or below.
            bool mayOut = v.CopperLeft != 0 && v.ProbationLeft <= 0;
            _copper.FooterButton("Put in", ButtonKind.Primary, () =>
            {
                // The field is cleared only when GiveCopper returns true.
                if (GuildBankClient.GiveCopper(_amount.Value)) _amount.Value = 0;
            });
            _copper.FooterButton("Take out", ButtonKind.Secondary, () =>
            {
                // Unlike Put in, the field is cleared whatever TakeCopper does.
                GuildBankClient.TakeCopper(_amount.Value);
                _amount.Value = 0;
            }, mayOut);
        }

        // =================================================================== the log

        public static void OpenLog()
        {
            if (_log == null || !_log.Alive)
                _log = UiWindow.Create("GuildVaultLog", 640f, 760f, () => _log.Close());
            _log.Open();
            // Each opening starts at the first page but keeps the member, tab and mode filters.
            _logPage = 0;
            // The request goes out before the build, so the build shows the current LogView, or
            // "Reading the log..." while there is none.
            AskLog();
            BuildLog();
        }

        private static void AskLog()
        {
            GuildVaultLogView v = GuildBankClient.LogView;
            // The member is looked up by index in the last log view. With no view or an index out
            // of range, null is sent, meaning everyone.
            string member = v != null && _logMember >= 0 && _logMember < v.Members.Length ? v.Members[_logMember] : null;
            // In money mode the tab is always sent as -1.
            GuildBankClient.Request("log", JsonConvert.SerializeObject(new GuildVaultLogRequest
            {
                Money = _logMoney, Member = member, Tab = _logMoney ? -1 : _logTab, Page = _logPage
            }));
        }

        private static void BuildLog()
        {
            GuildVaultLogView v = GuildBankClient.LogView;
            _log.SetTitle("Vault log", GuildBankClient.View != null ? GuildBankClient.View.Guild : null);
            RectTransform box = _log.NewContent();
            if (v == null) { UiKit.Note(box, 0f, "Reading the log...", 24f, TextAnchor.MiddleCenter); return; }

            // Who did it and what it touched: two ways to narrow it down, and which money or items it is.
            float third = (_log.ContentWidth - 24f) / 3f;
            // Same range rule as AskLog, with "Everyone" for -1.
            string who = _logMember >= 0 && _logMember < v.Members.Length ? v.Members[_logMember] : "Everyone";
            // _logTab holds a tab index, so its position in TabIndexes is looked up to find the
            // name. -1 or an unknown index gives "All tabs".
            int at = Array.IndexOf(v.TabIndexes, _logTab);
            string what = at >= 0 && at < v.TabNames.Length ? v.TabNames[at] : "All tabs";
            // Three steppers share the width in thirds, anchored left, centre and right.
            UiKit.Stepper(box, who, () => StepMember(v, -1), () => StepMember(v, +1),
                new Vector2(0f, 1f), new Vector2(third / 2f, -18f), third);
            // Both arrows toggle, since there are only two modes.
            UiKit.Stepper(box, _logMoney ? "Money log" : "Item log", ToggleMode, ToggleMode,
                new Vector2(0.5f, 1f), new Vector2(0f, -18f), third);
            // The tab filter is shown only for the item log.
            if (!_logMoney)
                UiKit.Stepper(box, what, () => StepTab(v, -1), () => StepTab(v, +1),
                    new Vector2(1f, 1f), new Vector2(-third / 2f, -18f), third);

            // Starts 48 down to clear the row of steppers.
            Flow flow = new Flow(box, 48f, 0f, 0f);
            if (_logMoney)
                flow.Note("In " + Format(v.SumIn) + "   Out " + Format(v.SumOut) + "   Repairs " + Format(v.SumRepair),
                    26f, TextAnchor.MiddleCenter);
            if (v.Lines.Count == 0) flow.Note("Nothing in the log yet.", 24f, TextAnchor.MiddleCenter);

            foreach (VaultLogLine line in v.Lines)
            {
                // Each card is 40 high and the flow advances 46, leaving a 6 gap between rows.
                RectTransform row = UiKit.Card(box, flow.Y, 40f);
                flow.Space(46f);
                // Who did it, what and when: one line and the stamp at the right of it.
                string when = System.DateTimeOffset.FromUnixTimeSeconds(line.T).ToLocalTime().ToString("d MMM HH:mm");
                UiKit.RowText(row, line.Name + " " + line.Text, TextStyle.Body, 14f, _log.ContentWidth - 150f, Theme.Text);
                UiKit.RowText(row, when, TextStyle.Small, 14f, 120f, Theme.TextDim, true);
            }

            // Ceiling division. Total 45 with PageSize 20 gives (45+19)/20 = 3 pages. A PageSize
            // of 0 is treated as 1, and Total 0 still shows one page.
            int pages = Math.Max(1, (v.Total + Math.Max(1, v.PageSize) - 1) / Math.Max(1, v.PageSize));
            // Previous stops at page 0. Both buttons only send a request.
            UiKit.Pager(box, v.Page, pages, () => { _logPage = Math.Max(0, _logPage - 1); AskLog(); },
                () => { _logPage++; AskLog(); }, new Vector2(0.5f, 0f), new Vector2(0f, 20f));
        }

        private static void StepMember(GuildVaultLogView v, int d)
        {
            // Cycles through the members plus one extra slot for everyone. The +1 shift maps -1 to
            // slot 0.
            int n = v.Members.Length + 1, at = _logMember + 1;
            // The double modulo keeps negative results in range. With 3 members, n = 4; stepping
            // back from everyone gives ((0-1)%4+4)%4 = 3, and 3-1 = 2, the last member.
            _logMember = ((at + d) % n + n) % n - 1;
            _logPage = 0;
            AskLog();
        }

        /// <summary>
        /// Slot 0 is all tabs. With TabIndexes {0,2,5} and _logTab 5, at is 3; stepping forward
        /// gives 4%4 = 0, so _logTab becomes -1.
        /// </summary>
        private static void StepTab(GuildVaultLogView v, int d)
        {
            int n = v.TabIndexes.Length + 1;
            int at = Array.IndexOf(v.TabIndexes, _logTab) + 1;
            at = ((at + d) % n + n) % n;
            _logTab = at == 0 ? -1 : v.TabIndexes[at - 1];
            _logPage = 0;
            AskLog();
        }

        private static void ToggleMode()
        {
            _logMoney = !_logMoney;
            // A new mode starts from page 0.
            _logPage = 0;
            AskLog();
        }

        // =================================================================== manage

        public static void OpenManage()
        {
            GuildVaultView v = GuildBankClient.View;
            // Opens only for a reader with CanManage.
            if (v == null || !v.CanManage) return;
            if (_manage == null || !_manage.Alive)
                _manage = UiWindow.Create("GuildVaultManage", 900f, 840f, () => { _draft = null; _manage.Close(); });
            _manage.Open();
            // Every opening starts from the view's rights, not an older draft.
            _draft = null;
            // Starts on the vault's current tab, clamped into range; with no tabs it is 0.
            _rightsTab = Mathf.Clamp(v.Tab, 0, Math.Max(0, v.Tabs.Count - 1));
            BuildManage();
        }

        private static void BuildManage()
        {
            GuildVaultView v = GuildBankClient.View;
            // Without rights data the panel closes instead of building.
            if (v == null || v.Rights == null) { _manage.Close(); return; }
            // Each rank is copied with Copy(), and the edits go to these copies until Save.
            if (_draft == null) _draft = v.Rights.Select(r => r.Copy()).ToList();
            _manage.SetTitle("Manage the vault", v.Guild);

            RectTransform box = _manage.NewContent();
            Flow flow = new Flow(box, 0f, 0f, 0f);

            flow.Header("Tab names", v.NextTabPrice > 0
                ? "the Guild Master buys the next tab (" + Format(v.NextTabPrice) + ") from the tab strip"
                : "tabs 2 to 6 are bought");
            // Refilled on every build with the name inputs of the open tabs.
            TabNames.Clear();
            float w = _manage.ContentWidth;
            foreach (GuildVaultView.TabInfo t in v.Tabs.Where(x => x.Open))
            {
                RectTransform row = flow.Strip(36f, 8f);
                // Copied to a local so each Rename button sends its own tab.
                int at = t.Index;
                InputField name = UiKit.Input(row, "Tab name", t.Name, new Vector2(0f, .5f),
                    new Vector2((w - 140f) / 2f, 0f), w - 140f, InputField.ContentType.Standard, 20, 36f);
                TabNames.Add(name);
                UiKit.RowButton(row, "Rename", 0f, 128f, () =>
                {
                    // Renaming drops the draft, so unsaved rights edits are lost when the next
                    // Refresh rebuilds from the view.
                    _draft = null;
                    // Sent as "index|name".
                    GuildBankClient.Request("tabname", at + "|" + name.text);
                }, true, ButtonKind.Secondary);
            }

            flow.Space(8f);
            string tabName = _rightsTab < v.Tabs.Count ? v.Tabs[_rightsTab].Name : "";
            flow.Header("Rights", "stacks, copper and repairs a day: empty = no cap");
            // The steps wrap around. With 4 tabs, going back from 0 gives (0+4-1)%4 = 3.
            UiKit.Stepper(flow.Strip(34f, 10f), tabName,
                () => { _rightsTab = (_rightsTab + v.Tabs.Count - 1) % v.Tabs.Count; BuildManage(); },
                () => { _rightsTab = (_rightsTab + 1) % v.Tabs.Count; BuildManage(); },
                new Vector2(0.5f, .5f), Vector2.zero, 320f);

            // The column x offsets line up with the controls of each rank row below.
            RectTransform head = flow.Strip(22f, 4f);
            UiKit.RowText(head, "Rank", TextStyle.SmallBold, 14f, 160f, Theme.TextDim);
            UiKit.RowText(head, "Sees it", TextStyle.SmallBold, 190f, 90f, Theme.TextDim);
            UiKit.RowText(head, "Puts in", TextStyle.SmallBold, 300f, 90f, Theme.TextDim);
            UiKit.RowText(head, "Stacks a day", TextStyle.SmallBold, 410f, 120f, Theme.TextDim);
            UiKit.RowText(head, "Copper a day", TextStyle.SmallBold, 545f, 140f, Theme.TextDim);
            UiKit.RowText(head, "Repairs a day", TextStyle.SmallBold, 700f, 140f, Theme.TextDim);

            // Only ranks present in both the draft and the view's Ranks get a row.
            for (int i = 0; i < _draft.Count && i < v.Ranks.Length; i++)
            {
                int rank = i;
                // The third argument is int.MaxValue when the reader has CanManage, otherwise -1.
                // Rows not editable are shown muted and their controls disabled.
                bool mine = GuildBankRules.CanEditRights(v.MyRank, rank, v.CanManage ? int.MaxValue : -1);
                RectTransform row = flow.Row(44f);

                // Which rank this line is, and what it may see and put in.
                UiKit.RowText(row, v.Ranks[rank], TextStyle.BodyBold, 14f, 170f, mine ? Theme.Text : Theme.TextMuted);
                RankRights r = _draft[rank];
                // Without an entry for this tab, a fresh TabRights is used. It is not added to
                // r.Tabs.
                TabRights tab = _rightsTab < r.Tabs.Count ? r.Tabs[_rightsTab] : new TabRights();
                // Rank 0 shows text only and gets no controls.
                if (rank == 0)
                    UiKit.RowText(row, "Every right, always", TextStyle.Small, 190f, 400f, Theme.TextDim);
                else
                {
                    // Turning View off also clears Deposit and sets StacksPerDay to 0. Every click
                    // rebuilds the panel, and the draft keeps the change.
                    UiKit.RowButton(row, tab.View ? "Yes" : "No", w - 190f - 80f, 80f,
                        () => { tab.View = !tab.View; if (!tab.View) { tab.Deposit = false; tab.StacksPerDay = 0; } BuildManage(); },
                        mine, tab.View ? ButtonKind.Primary : ButtonKind.Secondary);
                    // Deposit can only become true while View is true.
                    UiKit.RowButton(row, tab.Deposit ? "Yes" : "No", w - 300f - 80f, 80f,
                        () => { tab.Deposit = !tab.Deposit && tab.View; BuildManage(); },
                        mine && tab.View, tab.Deposit ? ButtonKind.Primary : ButtonKind.Secondary);
                    // The three numbers, empty for no cap.
                    InputField stacks = UiKit.Input(row, "no cap", tab.StacksPerDay < 0 ? "" : tab.StacksPerDay.ToString(),
                        new Vector2(0f, .5f), new Vector2(465f, 0f), 110f, InputField.ContentType.IntegerNumber, 6, 36f);
                    stacks.interactable = mine && tab.View;
                    // An empty field means -1 (no cap). Unparsable text becomes 0, and negatives
                    // are raised to 0, so "-5" stores 0.
                    stacks.onEndEdit.AddListener(s => tab.StacksPerDay = string.IsNullOrEmpty(s) ? -1 : Mathf.Max(0, int.TryParse(s, out int n) ? n : 0));
                    // The copper and repair caps belong to the rank, not the tab, so they show the
                    // same value on every tab.
                    InputField copper = UiKit.Input(row, "no cap", r.CopperPerDay < 0 ? "" : r.CopperPerDay.ToString(),
                        new Vector2(0f, .5f), new Vector2(615f, 0f), 140f, InputField.ContentType.IntegerNumber, 9, 36f);
                    copper.interactable = mine;
                    copper.onEndEdit.AddListener(s => r.CopperPerDay = string.IsNullOrEmpty(s) ? -1 : Math.Max(0L, long.TryParse(s, out long n) ? n : 0L));
                    InputField repair = UiKit.Input(row, "no cap", r.RepairPerDay < 0 ? "" : r.RepairPerDay.ToString(),
                        new Vector2(0f, .5f), new Vector2(770f, 0f), 140f, InputField.ContentType.IntegerNumber, 9, 36f);
                    repair.interactable = mine;
                    repair.onEndEdit.AddListener(s => r.RepairPerDay = string.IsNullOrEmpty(s) ? -1 : Math.Max(0L, long.TryParse(s, out long n) ? n : 0L));
                }
            }

            _manage.NewFooter();
            _manage.FooterButton("Save rights", ButtonKind.Primary, () =>
            {
                // Sends the whole draft list as JSON, then drops it so the next build reads from
                // the view.
                GuildBankClient.Request("rights", JsonConvert.SerializeObject(_draft));
                _draft = null;
            });
            // Drops the draft and rebuilds at once from the current view.
            _manage.FooterButtonLeft("Undo changes", ButtonKind.Secondary, () => { _draft = null; BuildManage(); });
        }
    }
}
