/*
 * Replaces the main menu's start flow with a realm picker on the left, a character list on the
 * right and a bar of status and buttons along the bottom, all built from UiKit pieces over the
 * stock character-select screen. Tick drives everything each frame: it advances the lobby client,
 * keeps the choice pinned to the same realm when the list changes, toggles the windows around
 * character creation and rebuilds all three areas when the signature of the lobby version and the
 * local version counter moves. Every handler that changes panel state calls Dirty, which bumps
 * that counter, so the next Tick redraws. Harmony prefixes turn the stock Start button into Open
 * and route the stock creator's Create and Cancel clicks to the lobby server. A postfix keeps the
 * placeholder profile out of the stock list. Entering a world swaps in a placeholder profile,
 * names the real character in CharacterClient.PreferredCharacter, queues a dedicated-server join
 * and then calls the stock OnCharacterStart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Server;
using ValheimMMO.Social;
namespace ValheimMMO.UI
{
    /// <summary>
    /// The bare class attribute marks this static class for Harmony's patch discovery; each patch
    /// method below names its own target type and method.
    /// </summary>
    [HarmonyPatch]
    public static class RealmPanel
    {
        /// <summary>
        /// File name of the profile that JoinNow and JoinForTravel select for the stock start; the
        /// GetAllPlayerProfiles postfix filters it out by this same name.
        /// </summary>
        public const string PlaceholderProfile = "valheimmmo_realm";

        /// <summary>
        /// Size of each side window. Row text and badge positions below are measured back from
        /// SideWidth, so changing it moves those columns too.
        /// </summary>
        private const float SideWidth = 460f;
        private const float SideHeight = 660f;
        /// <summary>
        /// Height of one realm or character row, also used for the consent header line.
        /// </summary>
        private const float RowH = 64f;

        /// <summary>
        /// Harmony AccessTools references to FejdStartup's private profile list, selected profile
        /// index, queued join and preview instance; the strings must match the game's private field
        /// names.
        /// </summary>
        private static readonly AccessTools.FieldRef<FejdStartup, List<PlayerProfile>> Profiles =
            AccessTools.FieldRefAccess<FejdStartup, List<PlayerProfile>>("m_profiles");
        private static readonly AccessTools.FieldRef<FejdStartup, int> ProfileIndex =
            AccessTools.FieldRefAccess<FejdStartup, int>("m_profileIndex");
        private static readonly AccessTools.FieldRef<FejdStartup, ServerJoinData> QueuedJoin =
            AccessTools.FieldRefAccess<FejdStartup, ServerJoinData>("m_queuedJoinServer");
        private static readonly AccessTools.FieldRef<FejdStartup, GameObject> PreviewInstance =
            AccessTools.FieldRefAccess<FejdStartup, GameObject>("m_playerInstance");
        /// <summary>
        /// Lets UpdatePreview write a character's raw player data into a fresh profile so the stock
        /// preview can draw it.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerProfile, byte[]> ProfileData =
            AccessTools.FieldRefAccess<PlayerProfile, byte[]>("m_playerData");
        /// <summary>
        /// Private preview methods of FejdStartup, looked up by name and called through
        /// MethodInfo.Invoke.
        /// </summary>
        private static readonly MethodInfo SetupPreview =
            AccessTools.Method(typeof(FejdStartup), "SetupCharacterPreview");
        private static readonly MethodInfo ClearPreview =
            AccessTools.Method(typeof(FejdStartup), "ClearCharacterPreview");
        /// <summary>
        /// Private colour fields of Player, read from the creator's model when a new character is
        /// submitted.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, Vector3> SkinColor =
            AccessTools.FieldRefAccess<Player, Vector3>("m_skinColor");
        private static readonly AccessTools.FieldRef<Player, Vector3> HairColor =
            AccessTools.FieldRefAccess<Player, Vector3>("m_hairColor");

        /// <summary>
        /// Index into LobbyClient.Realms, or -1 for no realm; the Realm property bounds-checks it,
        /// so a stale index reads as null instead of throwing.
        /// </summary>
        private static int _realm = -1;

        // Two windows side by side and a bar at the bottom. The list can change while the panel is open:
        // Tick rebuilds whenever the lobby or the panel's own state has moved on.
        private static UiWindow _left;
        /// <summary>
        /// Character window on the right; it is created, opened and closed together with _left, so
        /// code that checks only _left also governs this one.
        /// </summary>
        private static UiWindow _right;
        /// <summary>
        /// Full-screen parent under UiKit.Canvas, created once by Open and reused; both windows and
        /// the bottom bar hang from it.
        /// </summary>
        private static RectTransform _screen;
        /// <summary>
        /// The bottom bar itself persists across rebuilds; only _bottomContent beneath it is thrown
        /// away.
        /// </summary>
        private static RectTransform _bottom;
        /// <summary>
        /// Destroyed and recreated by every Rebuild so the bar's buttons and status line always
        /// match the current state.
        /// </summary>
        private static RectTransform _bottomContent;
        /// <summary>
        /// Label shown over the stock creator; it is parented to UiKit.Canvas rather than the bar,
        /// so Rebuild and HideAll must remove it explicitly.
        /// </summary>
        private static GameObject _creatingLabel;
        /// <summary>
        /// _adding switches the left window to the add-a-realm form.
        /// </summary>
        private static bool _open, _adding;
        /// <summary>
        /// _built holds the signature last rendered, -1 meaning nothing yet; _uiVersion is the
        /// local counter that Dirty increments.
        /// </summary>
        private static int _built = -1, _uiVersion;
        /// <summary>
        /// _character is the chosen name within the current realm, _deleting the name awaiting
        /// delete confirmation, _status a local message that outranks LobbyClient.Message, and
        /// _previewOf the "address/name" key of the preview now drawn.
        /// </summary>
        private static string _character, _deleting, _status = "", _previewOf;
        /// <summary>
        /// Fields of the last build; handlers read their text when a footer button is clicked.
        /// </summary>
        private static InputField _nameInput, _addressInput, _confirmInput;
        /// <summary>
        /// The realm object current as of the last Tick; KeepSelection uses it to follow that realm
        /// when the list is replaced or reordered.
        /// </summary>
        private static LobbyClient.Realm _selected;
        /// <summary>
        /// LobbyClient.ListVersion already handled by KeepSelection.
        /// </summary>
        private static int _listSeen;
        /// <summary>
        /// Text forced onto the main menu's start button every frame it is visible.
        /// </summary>
        private const string PlayLabel = "Play ValheimMMO";
        /// <summary>
        /// Set by the "Create GM character" button, passed to LobbyClient.Create, and cleared when
        /// creation succeeds or is cancelled.
        /// </summary>
        private static bool _createGm;

        /// <summary>The main menu's stock start button, relabelled; it opens this panel instead.</summary>
        private static GameObject _menuButton;

        /// <summary>
        /// True from Open until Close, JoinNow or JoinForTravel, or until Tick finds no menu.
        /// </summary>
        public static bool IsOpen { get { return _open; } }

        /// <summary>The full-screen rect the panel lives in, while it is open and the stock creator is not showing.</summary>
        internal static RectTransform PadScope
        {
            // Null while the stock creator is up, while closed, or before Open has made the screen
            // rect.
            get { return _open && !Creating && _screen != null ? _screen : null; }
        }
        /// <summary>
        /// Set by StartCreate; cleared when the server confirms the character, when Cancel is
        /// clicked, or when Tick sees the stock new-character panel gone.
        /// </summary>
        public static bool Creating { get; private set; }

        /// <summary>Stable key of the chosen character, for debug screenshots.</summary>
        public static string SelectedKey
        {
            // Uses the same "address/name" form as the preview key in UpdatePreview.
            get { return Realm == null || _character == null ? null : Realm.Address + "/" + _character; }
        }

        private static LobbyClient.Realm Realm
        {
            // Resolves _realm against the live list; anything outside 0..Count-1 gives null.
            get { return _realm >= 0 && _realm < LobbyClient.Realms.Count ? LobbyClient.Realms[_realm] : null; }
        }

        // --- the window ----------------------------------------------------------------------

        public static void Tick()
        {
            // Both run before any early return, so lobby requests and the transfer dialog keep
            // advancing while the panel is closed.
            LobbyClient.Tick();
            TransferDialog.Tick();

            FejdStartup fejd = FejdStartup.instance;
            // Without the menu or Jotunn's GUI root there is nothing to draw on; the flags reset
            // so a later Open starts from a clean state.
            if (fejd == null || GUIManager.CustomGUIFront == null) { _open = false; Creating = false; return; }

            // Runs before the open check so the main menu's button carries the new label while the
            // panel is closed.
            UpdateMenuButton(fejd);
            if (!_open) return;

            // The windows can be destroyed behind our back; if so, build them again.
            if (_left == null || !_left.Alive) { Open(); if (_left == null || !_left.Alive) return; }

            // Runs before the rebuild so the rows are drawn against the corrected _realm.
            KeepSelection();

            // Reasserted every frame: the select screen stays active for its background and
            // preview, while the stock select panel stays hidden behind ours.
            if (!fejd.m_characterSelectScreen.activeSelf) fejd.m_characterSelectScreen.SetActive(true);
            if (fejd.m_selectCharacterPanel.activeSelf) fejd.m_selectCharacterPanel.SetActive(false);
            // The stock creator closed on its own: creating is over.
            if (Creating && !fejd.m_newCharacterPanel.activeSelf) { Creating = false; Dirty(); }

            // Windows and bar hide while the stock creator is up and come back afterwards; Show
            // only calls Open or Close when the state actually differs.
            bool show = !Creating;
            Show(_left, show);
            Show(_right, show);
            if (_bottom.gameObject.activeSelf != show) _bottom.gameObject.SetActive(show);

            // Combines both counters into one number; for example lobby version 7 and UI version
            // 12 give 7012, and a change to either one triggers Rebuild.
            int sig = LobbyClient.Version * 1000 + _uiVersion;
            if (sig != _built) Rebuild(sig);
            // Called every frame, but it returns at once unless the wanted preview key changed.
            UpdatePreview(fejd);
        }

        private static void KeepSelection()
        {
            // Works only when the lobby list itself has changed; plain selection clicks just
            // update _selected at the end.
            if (_listSeen != LobbyClient.ListVersion)
            {
                _listSeen = LobbyClient.ListVersion;

                // Follow the realm the player had open, not the slot number. Fall back to the same address
                // elsewhere in the list; a realm that is gone drops the choice.
                int same = _selected != null ? LobbyClient.Realms.IndexOf(_selected) : -1;
                // Not found by reference, for instance after the list was reloaded with new
                // objects: look for the same address, ignoring case.
                if (same < 0 && _selected != null)
                    same = LobbyClient.Realms.FindIndex(r => string.Equals(r.Address, _selected.Address, StringComparison.OrdinalIgnoreCase));
                // Found: point _realm at its new slot, keeping the chosen character.
                if (same >= 0) _realm = same;
                else if (_selected != null)
                {
                    // The realm is gone: fall back to the first realm, or none, and drop the
                    // character since names belong to the old realm.
                    _realm = LobbyClient.Realms.Count > 0 ? 0 : -1;
                    _character = null;
                }

                // The choice moved to another realm that has no sign-in yet: sign in there.
                if (_selected != null && Realm != null && !ReferenceEquals(Realm, _selected) && Realm.Token == null && !Creating)
                    LobbyClient.SignIn(Realm);
                // Any list change redraws, even when the selection held.
                Dirty();
            }
            // Records the current realm so the next list change compares against it; this also
            // picks up choices made by clicks.
            _selected = Realm;
        }

        private static void Show(UiWindow w, bool show)
        {
            // Close(true) is the same call HideAll uses to put a window away.
            if (show && !w.IsOpen) w.Open();
            else if (!show && w.IsOpen) w.Close(true);
        }

        private static void UpdateMenuButton(FejdStartup fejd)
        {
            // Nothing to relabel while the main menu is not visible.
            if (fejd.m_mainMenu == null || !fejd.m_mainMenu.activeInHierarchy) return;
            // Finds the start button once by its persistent onClick target "OnStartGame" and
            // caches it; later frames skip the search.
            if (_menuButton == null)
                foreach (var b in fejd.m_mainMenu.GetComponentsInChildren<UnityEngine.UI.Button>(false))
                    for (int n = 0; n < b.onClick.GetPersistentEventCount(); n++)
                        if (b.onClick.GetPersistentMethodName(n) == "OnStartGame") { _menuButton = b.gameObject; break; }
            // No such button in this menu: leave the menu alone.
            if (_menuButton == null) return;

            // Sets the label on either a TextMeshPro or a legacy Text child, whichever the button
            // has; comparing first avoids rewriting the text every frame.
            var tmp = _menuButton.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (tmp != null && tmp.text != PlayLabel) tmp.text = PlayLabel;
            var txt = _menuButton.GetComponentInChildren<UnityEngine.UI.Text>(true);
            if (txt != null && txt.text != PlayLabel) txt.text = PlayLabel;
        }

        // --- the switch ----------------------------------------------------------------------

        [HarmonyPatch(typeof(FejdStartup), "OnStartGame"), HarmonyPrefix]
        private static bool FejdStartup_OnStartGame() { if (!_open) Open(); return false; }

        public static void Open()
        {
            FejdStartup fejd = FejdStartup.instance;
            // With no menu instance there is nothing to hide or draw over.
            if (fejd == null) return;

            // Windows are built once and rebuilt only if Unity destroyed them; later visits reuse
            // them.
            if (_left == null || !_left.Alive)
            {
                // The screen rect outlives the windows, so it is made only once.
                if (_screen == null) _screen = UiKit.Stretch("ValheimMMO_RealmScreen", UiKit.Canvas);

                // Realms on the left, characters on the right; neither window blocks input behind it.
                _left = UiWindow.Create("RealmList", SideWidth, SideHeight, null, false, false, _screen,
                    new Vector2(0f, .5f), new Vector2(40f, 40f), new Vector2(0f, .5f));
                // Mirrors the left window: anchored to the right edge and moved 40 px inward.
                _right = UiWindow.Create("RealmCharacters", SideWidth, SideHeight, null, false, false, _screen,
                    new Vector2(1f, .5f), new Vector2(-40f, 40f), new Vector2(1f, .5f));
                // Both windows let clicks pass through to what lies behind them.
                _left.BlocksInput = _right.BlocksInput = false;
                // The bar is 760 by 132, centred on the bottom edge and lifted 36 px.
                _bottom = UiKit.Rect("ValheimMMO_RealmBottom", _screen,
                    new Vector2(.5f, 0f), new Vector2(0f, 36f), new Vector2(760f, 132f), new Vector2(.5f, 0f));
                UiKit.Plate(_bottom, 0.94f, true);
            }
            // Each visit starts with no creation, no pending delete and an empty status line.
            _open = true;
            Creating = false;
            CharacterClient.PreferredCharacter = null;               // a fresh visit: nothing pre-chosen
            // With no realms known, the left window opens straight into the add form.
            _adding = LobbyClient.Realms.Count == 0;
            _deleting = null;
            _status = "";

            // Bypass vanilla entirely: panels off, our own up. The stock select panel is only deactivated,
            // so closing the window puts the stock menu right back.
            fejd.m_mainMenu.SetActive(false);
            // The stock select screen stays on for its background and preview while its panels are
            // switched off.
            fejd.m_characterSelectScreen.SetActive(true);
            fejd.m_selectCharacterPanel.SetActive(false);
            fejd.m_newCharacterPanel.SetActive(false);
            // Refresh the directory and every realm, ask for friends, then sign in to the chosen realm.
            RealmDirectory.Refresh(false);
            // Close sets this back to false, bounding friend polling to the time the panel is
            // open.
            LobbyClient.FriendsSignIn = true;
            // Each known realm gets a status refresh and a friends request, so rows fill in as
            // answers arrive.
            foreach (var r in LobbyClient.Realms) { LobbyClient.Refresh(r); LobbyClient.RequestFriends(r); }
            // Defaults the choice to the first realm when nothing is chosen yet.
            if (_realm < 0 && LobbyClient.Realms.Count > 0) _realm = 0;
            // Signs in only where no token exists yet; a realm that is already signed in is left
            // as it is.
            if (Realm != null && Realm.Token == null) LobbyClient.SignIn(Realm);

            _left.Open();
            _right.Open();
            _bottom.gameObject.SetActive(true);
            // Marks the contents as unbuilt so the next Tick draws them fresh for this visit.
            _built = -1;
        }

        public static void Close()
        {
            FejdStartup fejd = FejdStartup.instance;
            // Cleared first so Tick stops driving the panel even if the menu instance is missing.
            _open = false;
            Creating = false;
            LobbyClient.LeaveQueue();       // leaving the panel leaves the queue, too
            LobbyClient.FriendsSignIn = false;   // the panel is closed: stop the friend polling
            // Runs before the menu check so the windows and creator label go away in every case.
            HideAll();
            if (fejd == null) return;
            // Removes the character model from the select screen.
            ClearPreview.Invoke(fejd, null);
            // Forgetting the key makes the next visit draw its preview again.
            _previewOf = null;
            // Puts back the stock main menu in place of the select screen.
            fejd.m_newCharacterPanel.SetActive(false);
            fejd.m_characterSelectScreen.SetActive(false);
            fejd.m_mainMenu.SetActive(true);
        }

        private static void HideAll()
        {
            // _right is closed together with _left because Open always creates the pair.
            if (_left != null && _left.Alive) { _left.Close(true); _right.Close(true); }
            if (_bottom != null) _bottom.gameObject.SetActive(false);
            // The creator label lives on the canvas, outside the bar, so it needs its own removal.
            UiKit.Kill(_creatingLabel);
        }

        /// <summary>
        /// Every state change funnels through here; the new counter value changes the signature
        /// Tick compares.
        /// </summary>
        private static void Dirty() { _uiVersion++; }

        // --- the windows ---------------------------------------------------------------------
        //
        // Plain stateless builds over the shared UiKit kit; Tick detects change by signature and rebuilds.

        private static void Rebuild(int sig)
        {
            // Stored first, so the signature counts as drawn even if a build step fails part way.
            _built = sig;
            BuildRealms(_left);
            BuildCharacters(_right);
            // Unity's Destroy takes effect at the end of the frame, so the fresh content is built
            // alongside the old for that one frame.
            if (_bottomContent != null) UnityEngine.Object.Destroy(_bottomContent.gameObject);
            // A label left from an earlier creation pass is removed; BuildBottom makes a new one
            // if creation is still on.
            UiKit.Kill(_creatingLabel);

            // A fresh stretched container for this build's bar content.
            _bottomContent = UiKit.Stretch("Content", _bottom);
            BuildBottom(_bottomContent);
        }

        private static InputField Input(RectTransform root, string placeholder, float y, int limit,
            InputField.ContentType type = InputField.ContentType.Standard)
        {
            // Creates a 36 px high field spanning the root's full width, anchored to its top-left
            // corner.
            var field = UiKit.Input(root, placeholder, "", new Vector2(0f, 1f), Vector2.zero,
                root.rect.width, type, limit, 36f);
            // Moves the field to vertical offset y in the root, at the same 36 px height.
            UiKit.PlaceBox((RectTransform)field.transform, 0f, y, root.rect.width, 36f);
            return field;
        }

        // --- left: realms --------------------------------------------------------------------

        private static void BuildRealms(UiWindow win)
        {
            // Subtitle shows one of three states: the add form, builds that allow custom realms,
            // or the official list.
            win.SetTitle("Realms", _adding ? "Add a realm" : (LobbyClient.CustomRealms ? "Developer build: other realms allowed" : "Official realms"));
            RectTransform content = win.NewContent();
            win.NewFooter();

            // The add form replaces the list and both footer buttons until it is submitted or
            // cancelled.
            if (_adding)
            {
                Flow flow = new Flow(content);
                flow.Text("Ask the realm's admin for its address.", TextStyle.Body, Theme.TextDim, TextAnchor.MiddleLeft, height: 28f, gap: 12f);
                // The name field sits at the flow's current height; Space(48) then steps over its
                // 36 px plus a 12 px gap before the address field.
                float y = flow.Y;
                _nameInput = Input(content, "Name (optional), like My Realm", y, 32);
                flow.Space(48f);
                _addressInput = Input(content, "Address, like play.example.com:2456", flow.Y, 80);

                win.FooterButton("Add", ButtonKind.Primary, () =>
                {
                    // AddRealm returns null on success; any other string is the reason, shown in
                    // the bar while the form stays open.
                    string reason = LobbyClient.AddRealm(_nameInput.text, _addressInput.text);
                    if (reason != null) { _status = reason; Dirty(); return; }
                    _adding = false;
                    // Selects the last entry of the list as the newly added realm, then refreshes
                    // it and signs in.
                    _realm = LobbyClient.Realms.Count - 1;
                    LobbyClient.Refresh(Realm);
                    LobbyClient.SignIn(Realm);
                    _status = "";
                    Dirty();
                }, enabled: true, width: 130f);
                // Cancel is disabled when no realms exist, since there would be no list to go back
                // to.
                win.FooterButton("Cancel", ButtonKind.Secondary, () => { _adding = false; Dirty(); },
                    enabled: LobbyClient.Realms.Count > 0, width: 130f);
                return;
            }

            Flow rows = new Flow(content);
            // At most six realms are shown, however long the list is.
            for (int i = 0; i < LobbyClient.Realms.Count && i < 6; i++)
            {
                LobbyClient.Realm r = LobbyClient.Realms[i];
                // The loop variable is shared by every lambda in a C# for loop, so each row
                // captures its own copy.
                int index = i;
                // The row is highlighted when it is the chosen realm, and its accent colour
                // follows the realm's status.
                RectTransform row = rows.Row(RowH, i == _realm, () => SelectRealm(index), gap: 8f, accent: StatusColor(r));
                var name = UiKit.RowText(row, r.DisplayName, TextStyle.BodyBold, 18f, SideWidth - 90f, Theme.Text, false, 24f, 11f);
                name.supportRichText = false;                              // server-provided: no markup
                // Test and region badges sit side by side near the right edge of the row.
                if (r.IsTest) TestBadge(row);
                if (r.Region.Length > 0) RegionBadge(row, r.Region, r.IsTest);
                string people = FriendsLine(r);
                // Hover text joins friend names and the region note, with a line break only when
                // both exist; a realm with region "EU" and no friends gets just the region note.
                string who = (people.Length > 0 ? FriendNames(r) : "") + (r.Region.Length > 0 ? (people.Length > 0 ? "\n" : "") + RegionNote(r.Region) : "");
                if (who.Length > 0) HoverNote.Add(row, who);
                UiKit.RowText(row, RealmStatus(r), TextStyle.Caption, 18f, SideWidth - 90f, Theme.TextDim, false, 20f, -12f);
            }
            // Shown once below the list when any realm reports region "EU".
            if (LobbyClient.Realms.Any(x => x.Region == "EU"))
            {
                // Said once, under the list: the EU is where the realms are, not where the people are.
                rows.Space(8f);
                rows.Note("Our realms are in the EU. Players from every region are welcome!", height: 40f,
                    align: TextAnchor.MiddleCenter);
            }

            // Only builds that allow custom realms can add or remove them.
            if (!LobbyClient.CustomRealms) { win.NoFooter(); return; }
            // The handler checks for an official realm too, not just the button's enabled flag.
            win.FooterButton("Remove", ButtonKind.Danger, () =>
            {
                if (Realm == null || Realm.Official) return;
                LobbyClient.RemoveRealm(Realm);
                // After removal the first realm, or none, becomes the choice, and the character is
                // cleared.
                _realm = LobbyClient.Realms.Count > 0 ? 0 : -1;
                _character = null;
                Dirty();
            }, enabled: Realm != null && !Realm.Official, width: 140f);
            // Switches the left window to the add form on the next rebuild.
            win.FooterButton("Add realm", ButtonKind.Secondary, () => { _adding = true; Dirty(); },
                enabled: true, width: 160f);
        }

        private static Color? StatusColor(LobbyClient.Realm r)
        {
            // Only the four known status words get an accent; any other status returns null, so
            // the row has no accent colour.
            if (r.Status == "online") return Theme.Good;
            if (r.Status == "offline") return Theme.Bad;
            if (r.Status == "old version" || r.Status == "maintenance") return Theme.Warn;
            return null;
        }

        /// <summary>Marks a test realm's row.</summary>
        private static void TestBadge(RectTransform row)
        {
            // Drawn at SideWidth - 150 with a 60 px width, the slot the region badge avoids.
            var badge = UiKit.RowText(row, "Test", TextStyle.BodyBold, SideWidth - 150f, 60f, Theme.Warn, false, 24f, 11f);
            badge.supportRichText = false;
        }

        private static void RegionBadge(RectTransform row, string region, bool test)
        {
            // With a Test badge present the region badge moves 50 px further left: at a SideWidth
            // of 460 the Test badge starts at 310 and the region badge spans 260 to 310.
            var badge = UiKit.RowText(row, region, TextStyle.BodyBold, SideWidth - (test ? 200f : 150f), 50f, Theme.TextDim, false, 24f, 11f);
            badge.supportRichText = false;      // the server's own word for its host, never markup
        }

        /// <summary>What the hover note says about where a realm's host is.</summary>
        private static string RegionNote(string region)
        {
            // "EU" gets its own wording; any other region text is used as given.
            return (region == "EU" ? "Hosted in the EU." : "Hosted in " + region + ".")
                + " Players from every region are welcome: your ping depends on how far away you play from.";
        }

        private static string Population(LobbyClient.Realm r)
        {
            // Empty when the server has not given a positive maximum.
            if (r.Max <= 0) return "";
            string s = string.Format("{0}/{1} players", r.Players, r.Max);
            // A queue outranks "full": 10/10 with 3 waiting reads "10/10 players, 3 in line",
            // while 10/10 with no queue reads "10/10 players, full".
            if (r.Queue > 0) s += ", " + Theme.Tint(string.Format("{0} in line", r.Queue), Theme.HexWarn);
            else if (r.Players >= r.Max) s += ", " + Theme.Tint("full", Theme.HexWarn);
            return s;
        }

        /// <summary>How many friends are online on a realm and how many play there.</summary>
        private static string FriendsLine(LobbyClient.Realm r)
        {
            // Empty until friend data for this realm has arrived.
            if (!r.FriendsKnown) return "";
            // Guild mates already counted as game friends are not counted twice: game friends A
            // and B with guild mates B and C add 2 + 1 = 3 to the Steam friends online.
            int playing = r.SteamOnline.Count + r.GameFriends.Count + r.GuildMates.Count(g => !r.GameFriends.Contains(g));
            // Total counts Steam friends who play on this realm, whether online or not.
            int total = r.SteamPlay.Count;
            if (playing == 0 && total == 0) return "";
            string text = playing > 0 ? string.Format("{0} friend{1} online", playing, playing == 1 ? "" : "s") : "";
            // The "play here" part appears only when it adds something: 2 online and 5 total reads
            // "2 friends online · 5 play here".
            if (total > playing) text += (text.Length > 0 ? " · " : "") + string.Format("{0} play here", total);
            return text;
        }

        private static string Friends(LobbyClient.Realm r)
        {
            string text = FriendsLine(r);
            // The tinted, space-prefixed form used inside the realm's status line.
            return text.Length > 0 ? "  " + Theme.Tint(text, Theme.HexGood) : "";
        }

        private static string FriendNames(LobbyClient.Realm r)
        {
            var lines = new List<string>();
            if (r.SteamOnline.Count > 0) lines.Add("Steam friends online: " + string.Join(", ", r.SteamOnline.ToArray()));
            // Steam friends already listed as online are left out of the "play here" line.
            var playing = r.SteamPlay.Where(n => !r.SteamOnline.Contains(n)).ToList();
            if (playing.Count > 0) lines.Add("Steam friends who play here: " + string.Join(", ", playing.ToArray()));
            if (r.GameFriends.Count > 0) lines.Add("Friends online: " + string.Join(", ", r.GameFriends.ToArray()));
            if (r.GuildMates.Count > 0) lines.Add("Guild online: " + string.Join(", ", r.GuildMates.ToArray()));
            // Each non-empty group is one line of the hover note.
            return string.Join("\n", lines.ToArray());
        }

        private static string RealmStatus(LobbyClient.Realm r)
        {
            switch (r.Status)
            {
                // Ping is left out when it is negative, which is how an unmeasured ping reads
                // here.
                case "online": return Theme.Tint("Online", Theme.HexGood) + "  " + Population(r) + "  " + (r.Ping >= 0 ? r.Ping + " ms" : "") + Friends(r);
                // LobbyClient.Newer decides which of the two version messages the row shows.
                case "old version": return LobbyClient.Newer(r) ? Theme.Tint("Update ValheimMMO to " + r.Version + " to play here", Theme.HexWarn)
                    : Theme.Tint("Runs ValheimMMO " + r.Version + " (you have 0.39.9)", Theme.HexWarn);
                // The address is hidden while streamer mode is on.
                case "offline": return Theme.Tint("Can't reach it", Theme.HexBad) + "  " + (StreamerMode.On ? "" : r.Address);
                case "maintenance": return Theme.Tint("Closed for maintenance", Theme.HexWarn) + (string.IsNullOrEmpty(r.Maintenance) ? "" : "  " + r.Maintenance);
                // ListedOnline is a nullable bool: false shows "Offline", true shows "Checking..."
                // with the population, and null shows "Checking..." with the address.
                default: return r.ListedOnline == false ? Theme.Tint("Offline", Theme.HexBad) :
                    "Checking...  " + (r.ListedOnline == true ? Population(r) : (StreamerMode.On ? "" : r.Address));
            }
        }

        private static void SelectRealm(int index)
        {
            // Ignores an index outside the list.
            if (index < 0 || index >= LobbyClient.Realms.Count) return;
            if (index != _realm) LobbyClient.LeaveQueue();   // picked another realm: not waiting in this one
            _realm = index;
            // Character choice, pending delete and status all belong to the previous realm, so
            // they reset.
            _character = null;
            _deleting = null;
            _status = "";
            // Realm is non-null here because the index was just checked; it is refreshed, and
            // signed in if it has no token.
            LobbyClient.Refresh(Realm);
            if (Realm.Token == null) LobbyClient.SignIn(Realm);
            Dirty();
        }

        // --- right: characters ----------------------------------------------------------------

        private static List<Newtonsoft.Json.Linq.JObject> Characters
        {
            // Builds a new list on each call, keeping only JSON objects; it is empty when there is
            // no realm or no character array.
            get { return (Realm?.Characters?.OfType<Newtonsoft.Json.Linq.JObject>().ToList()) ?? new List<Newtonsoft.Json.Linq.JObject>(); }
        }

        private static void BuildCharacters(UiWindow win)
        {
            // Captured once so the footer lambdas act on this realm even if the choice changes
            // before they run.
            LobbyClient.Realm realm = Realm;
            win.SetTitle(realm != null ? "Characters" : "No realm chosen", realm?.DisplayName);
            RectTransform content = win.NewContent();
            win.NewFooter();

            Flow flow = new Flow(content);
            if (realm == null) { flow.Note("Choose a realm on the left to begin.", height: 40f, align: TextAnchor.MiddleCenter); win.NoFooter(); return; }
            if (!string.IsNullOrEmpty(realm.Note))
                flow.Text(realm.Note, TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft, height: 40f, gap: 8f);

            // Without a token only a sign-in prompt is shown; the button stays disabled while the
            // lobby client is busy.
            if (realm.Token == null)
            {
                flow.Text(LobbyClient.Busy ? "Signing in with Steam..." : "Not signed in.", TextStyle.Body, Theme.Text, TextAnchor.MiddleCenter, height: 40f, gap: 12f);
                win.FooterButton("Sign in", ButtonKind.Primary, () => LobbyClient.SignIn(realm), enabled: !LobbyClient.Busy, width: 160f);
                return;
            }

            // Pending terms replace the whole picker until they are accepted.
            if (realm.Consent != null) { BuildConsent(win, flow, realm); return; }

            var characters = Characters;
            // Keeps the chosen name if it still exists, otherwise takes the first character, or
            // null when the list is empty.
            if (_character == null || !characters.Any(c => (string)c["name"] == _character))
                _character = (string)characters.FirstOrDefault()?["name"];

            // +1 for the "Create" row, only while a free slot remains (GM and legacy characters take none).
            int used = characters.Count(x => (bool?)x["gm"] != true && (bool?)x["legacy"] != true);
            // With 3 slots and 2 normal characters plus 1 GM, used is 2 and extra is 1, so the
            // loop draws max(3, 3 + 1) = 4 rows: three characters and one create row. With 3 slots
            // and 1 character it draws 3 rows, two of them create rows.
            int extra = used < realm.Slots ? 1 : 0;
            for (int i = 0; i < Mathf.Max(realm.Slots, characters.Count + extra); i++)
            {
                bool has = i < characters.Count;
                var c = has ? characters[i] : null;
                string name = (string)c?["name"];
                // The class is looked up from the character's "cls" value; null when there is no
                // character or no matching class.
                ClassDef def = c != null ? ClassRegistry.Get((string)c["cls"]) : null;
                Color? hex = null;        // class colour
                // An unparseable class colour leaves the row without an accent.
                if (def != null && ColorUtility.TryParseHtmlString(def.ColorHex, out Color parsed))
                    hex = parsed;

                // Clicking a filled row selects that character and cancels a pending delete;
                // clicking an empty row starts creation.
                RectTransform row = flow.Row(RowH, has && name == _character, has ? (Action)(() =>
                {
                    _character = name; _deleting = null; Dirty();
                }) : StartCreate, gap: 8f, accent: hex);

                if (has)
                {
                    var charName = UiKit.RowText(row, name, TextStyle.BodyBold, 18f, SideWidth - 90f, Theme.Text, false, 24f, 11f);
                    charName.supportRichText = false;                          // character names are never markup
                    // A GM badge takes precedence; a character marked both GM and legacy shows
                    // only GM.
                    if ((bool?)c["gm"] == true) GmBadge(row, 16f);
                    else if ((bool?)c["legacy"] == true) LegacyBadge(row, 16f);
                    // Level defaults to 1 and the class to "No class" when the data lacks them.
                    UiKit.RowText(row, "Level " + ((int?)c["level"] ?? 1) + "  " + Theme.Tint(def?.Name ?? "No class", def?.ColorHex ?? Theme.HexText)
                        + "  " + Theme.Tint(LastPlayed((long?)c["lastPlayed"] ?? 0), Theme.HexMuted), TextStyle.Caption, 18f, SideWidth - 90f, Theme.TextDim, false, 20f, -12f);
                }
                else
                {
                    UiKit.Fill(row, "+  Create a new character", TextStyle.Body, Theme.TextMuted, TextAnchor.MiddleCenter);
                }
            }

            // Confirm mode replaces the normal footer with Keep and Delete until one is clicked.
            if (_deleting != null)
            {
                // The prompt sits 100 px above the bottom of the content area, with the
                // confirmation field 32 px below it.
                float y = content.rect.height - 100f;
                var ask = UiKit.Note(content, y, "Delete " + _deleting + " forever? Type the name to confirm.", 24f, TextAnchor.MiddleCenter, Theme.Bad);
                ask.supportRichText = false;                                   // the character's name is user content
                // The character's name is the field's placeholder, hinting what to type; input is
                // capped at 16 characters.
                _confirmInput = Input(content, _deleting, y + 32f, 16);
                win.FooterButton("Keep", ButtonKind.Secondary, () => { _deleting = null; Dirty(); }, enabled: true, width: 120f);
                win.FooterButton("Delete", ButtonKind.Danger, () =>
                {
                    // The name is copied before _deleting is cleared; the server gets the typed
                    // text trimmed, and the callback's text goes to the status line.
                    string doomed = _deleting;
                    LobbyClient.Delete(realm, doomed, _confirmInput.text.Trim(), e => { _status = e; Dirty(); });
                    _deleting = null;
                    // With the choice cleared, the next build selects the first remaining
                    // character.
                    _character = null;
                    Dirty();
                }, enabled: true, width: 130f);
                return;
            }

            // Arms the confirmation for the chosen character instead of deleting at once.
            win.FooterButton("Delete", ButtonKind.Danger, () => { _deleting = _character; Dirty(); }, enabled: _character != null, width: 120f);
            // Create is enabled only when a free slot remains, the same extra count that adds the
            // create row.
            win.FooterButton("Create", ButtonKind.Secondary, StartCreate, enabled: extra > 0, width: 130f);
            // An admin with no GM character gets the GM button; this branch returns before Move is
            // added, so Move is not shown in that case.
            if (realm.Admin && characters.All(x => (bool?)x["gm"] != true))
            {
                // An admin without a GM character can create one here.
                win.FooterButton("Create GM character", ButtonKind.Secondary,
                    () => { _createGm = true; StartCreate(); }, enabled: true, width: 230f);
                return;
            }
            // Opens the transfer dialog for the chosen character on this realm.
            win.FooterButtonLeft("Move", ButtonKind.Secondary, () => TransferDialog.Open(realm, _character),
                enabled: _character != null, width: 100f);
        }

        /// <summary>The terms gate: what changed, the two links and the choice. A decline hides the picker
        /// and the terms stay offered.</summary>
        private static void BuildConsent(UiWindow win, Flow flow, LobbyClient.Realm realm)
        {
            // Overrides the title BuildCharacters set, keeping the realm name as subtitle.
            win.SetTitle("Please read", realm.DisplayName);
            // A trailing slash is trimmed so the "/legal/..." paths below join with a single
            // slash.
            string site = ((string)realm.Consent["url"] ?? "").TrimEnd('/');
            // After "Not now", only the declined notice and a button to show the terms again
            // appear.
            if (realm.ConsentDeclined)
            {
                flow.Space(24f);
                flow.Text("You have not accepted the updated terms.", TextStyle.BodyBold, Theme.Text, TextAnchor.MiddleCenter, height: 32f, gap: 12f);
                flow.Text(LobbyClient.DeclinedLine(realm), TextStyle.Body, Theme.TextDim, TextAnchor.UpperCenter, height: 88f, gap: 12f);
                // Clearing the flag and the lobby message brings back the full terms view on the
                // next rebuild.
                win.FooterButton("Show the terms", ButtonKind.Primary, () => { realm.ConsentDeclined = false; LobbyClient.Message = ""; Dirty(); }, enabled: true, width: 200f);
                return;
            }

            flow.Text("The terms or privacy notice have changed", TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleLeft, height: RowH, gap: 8f);
            flow.Text("Please read what changed. You can pick a character after you accept.", TextStyle.Small, Theme.TextDim, TextAnchor.UpperLeft, height: 40f, gap: 8f);
            // A missing or non-array "documents" value is treated as an empty list.
            foreach (Newtonsoft.Json.Linq.JObject part in (realm.Consent["documents"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>())
            {
                // Only "privacy" maps to the privacy notice; any other document name is labelled
                // as the terms.
                string doc = (string)part["document"] == "privacy" ? "Privacy notice" : "Terms";
                string changes = (string)part["changes"] ?? "";
                // Documents with no change text are skipped.
                if (changes.Length == 0) continue;
                // Short change text fits one line; longer text gets a header and a block sized at
                // 44 characters per 19 px line plus one spare line, so 100 characters give
                // ceil(2.27) + 1 = 4 lines, 76 px.
                if (changes.Length < 60)
                    flow.Text(doc + ": " + changes, TextStyle.Small, Theme.TextDim, TextAnchor.MiddleLeft, height: 24f, gap: 8f).supportRichText = false;
                else
                {
                    flow.Header(doc, (string)part["version"]);
                    flow.Text(changes, TextStyle.Small, Theme.Text, TextAnchor.UpperLeft, height: (Mathf.CeilToInt(changes.Length / 44f) + 1) * 19f, gap: 10f).supportRichText = false;
                }
            }
            flow.Space(4f);
            // Each link row opens the realm's legal page in the system browser.
            UiKit.Fill(flow.Row(48f, false, () => UnityEngine.Application.OpenURL(site + "/legal/terms")),
                "Read the terms", TextStyle.Body, Theme.Text, TextAnchor.MiddleCenter);
            UiKit.Fill(flow.Row(48f, false, () => UnityEngine.Application.OpenURL(site + "/legal/privacy")),
                "Read the privacy notice", TextStyle.Body, Theme.Text, TextAnchor.MiddleCenter);

            // Declining goes through the lobby client; the rebuild then shows the declined view.
            win.FooterButton("Not now", ButtonKind.Secondary, () => { LobbyClient.DeclineConsent(realm); Dirty(); }, enabled: true, width: 130f);
            // Accept is disabled while a lobby request is in flight; errors from the server land
            // in the status line.
            win.FooterButton("Accept", ButtonKind.Primary, () =>
            {
                LobbyClient.AcceptConsent(realm, e => { _status = e; Dirty(); });
            }, enabled: !LobbyClient.Busy, width: 130f);
        }

        private static string LastPlayed(long unix)
        {
            // Zero or negative means no time known, so nothing is shown.
            if (unix <= 0) return "";
            TimeSpan a = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(unix);
            // Thresholds fall through in order: 50 minutes reads "50 min ago", 90 minutes reads "1
            // h ago", and 30 hours reads "1 d ago".
            if (a.TotalMinutes < 2) return "just now";
            if (a.TotalHours < 1) return string.Format("{0} min ago", (int)a.TotalMinutes);
            if (a.TotalDays < 1) return string.Format("{0} h ago", (int)a.TotalHours);
            return string.Format("{0} d ago", (int)a.TotalDays);
        }

        // --- bottom: the status line and buttons ------------------------------------------------

        private static void BuildBottom(RectTransform root)
        {
            // Local status outranks the lobby message; the in-world note appears only when both
            // are empty.
            string status = !string.IsNullOrEmpty(_status) ? _status : LobbyClient.Message;
            if (Realm != null && Realm.InWorld && string.IsNullOrEmpty(status))
                status = "This account is already in the world on this realm.";

            // During character creation the bar is hidden, so only a label over the creator shows.
            if (Creating)
            {
                // The label sits 150 px below the top of the canvas, with a 900 px wide box.
                var creating = UiKit.Label(UiKit.Canvas, status ?? "", TextStyle.BodyBold, Theme.Warn, TextAnchor.MiddleCenter,
                    new Vector2(.5f, 1f), new Vector2(0f, -150f), new Vector2(900f, 30f));
                creating.fontSize = 20;
                creating.supportRichText = false;                           // server message: no markup
                _creatingLabel = creating.gameObject;
                // The subline keeps rich text on because CreatingOn colours its parts with Tint.
                if (Realm != null) UiKit.Label(creating.transform, CreatingOn(Realm), TextStyle.Body, Theme.Text, TextAnchor.MiddleCenter,
                    new Vector2(.5f, 0f), new Vector2(0f, -18f), new Vector2(900f, 26f)).supportRichText = true;  // Tint colours only
                // No buttons during creation; the stock creator's own Create and Cancel drive the
                // flow.
                return;
            }

            // While waiting in line, the bar says where the player stands.
            LobbyClient.Realm pending = LobbyClient.Queued;
            // While waiting in a line, the queue text replaces the lobby message unless a local
            // status is set.
            if (pending != null && pending.Waiting && string.IsNullOrEmpty(_status)) status = QueueText(pending);

            UnityEngine.UI.Text line = UiKit.Label(root, status ?? "", TextStyle.Small, Theme.GoldBright, TextAnchor.MiddleCenter,
                new Vector2(.5f, 1f), new Vector2(0f, -26f), new Vector2(720f, 26f));
            line.supportRichText = false;                                   // server message: no markup

            // A queued player sees Leave queue where Enter World would be.
            if (pending != null)
            {
                ((RectTransform)UiKit.Button(root, "Leave queue", ButtonKind.Secondary,
                    new Vector2(.5f, 0f), new Vector2(0f, 46f), 280f, () =>
                    {
                        LobbyClient.LeaveQueue();
                        _status = "";
                        Dirty();
                    }).transform).sizeDelta = new Vector2(280f, 52f);
                // Back runs Close, which also leaves the queue.
                UiKit.Button(root, "Back", ButtonKind.Secondary, new Vector2(.5f, 0f), new Vector2(260f, 46f), 140f, Close);
                return;
            }

            // Entering needs a sign-in, accepted terms, a chosen character and a matching version.
            bool canEnter = Realm != null && Realm.Token != null && Realm.Consent == null
                && _character != null && Realm.Status != "old version";

            // Drawn disabled unless the checks above pass, so the click cannot start a join that
            // would fail.
            RectTransform entry = (RectTransform)UiKit.Button(root, "Enter World", ButtonKind.Primary,
                new Vector2(.5f, 0f), new Vector2(0f, 46f), 280f, EnterWorld, canEnter, false).transform;
            entry.sizeDelta = new Vector2(280f, 52f);       // the one button that says what this panel is for
            // The only bar button with a larger font.
            entry.GetComponentInChildren<UnityEngine.UI.Text>().fontSize = 22;
            UiKit.Button(root, "Back", ButtonKind.Secondary, new Vector2(.5f, 0f), new Vector2(260f, 46f), 140f, Close);
        }

        private static string CreatingOn(LobbyClient.Realm r)
        {
            // Reads like "New character on Name (test realm)  ·  4/10 players  ·  2 friends
            // online", each part present only when it has content.
            string text = "New character on " + Theme.Tint(r.DisplayName, Theme.HexGold) + (r.IsTest ? Theme.Tint(" (test realm)", Theme.HexWarn) : "");
            string pop = Population(r);
            if (pop.Length > 0) text += "  ·  " + pop;
            string people = FriendsLine(r);
            if (people.Length > 0) text += "  ·  " + Theme.Tint(people, Theme.HexGood);
            return text;
        }

        private static string QueueText(LobbyClient.Realm r)
        {
            // A place of zero or less means the server has not yet given one.
            if (r.Place <= 0) return r.DisplayName + " is full. Joining the line...";
            // Eta is in seconds: negative reads "working out the wait", under 90 reads "about a
            // minute", and 200 reads "about 4 minutes" after rounding 3.33 up.
            string wait = r.Eta < 0 ? "working out the wait" : (r.Eta < 90 ? "about a minute" : string.Format("about {0} minutes", Mathf.CeilToInt(r.Eta / 60f)));
            return string.Format("{0} is full. You are number {1} of {2} in line ({3}). You'll enter the world by yourself when it's your turn.",
                r.DisplayName, r.Place, r.Line, wait);
        }

        // --- character preview ------------------------------------------------------------------

        private static void UpdatePreview(FejdStartup fejd)
        {
            if (Creating) { _previewOf = null; return; }             // the stock creator draws its own

            // Nothing is previewed until the realm has a token, even if a name is chosen.
            string want = Realm?.Token != null ? _character : null;
            string key = want != null ? Realm.Address + "/" + want : null;
            // Same key as last frame: the preview is already right.
            if (key == _previewOf) return;
            // Stored before the work so a character that cannot be drawn is not retried every
            // frame.
            _previewOf = key;

            if (want == null) { ClearPreview.Invoke(fejd, null); return; }
            // The chosen name may have vanished from the list; then the preview is cleared.
            var c = Characters.FirstOrDefault(x => (string)x["name"] == want);
            if (c == null) { ClearPreview.Invoke(fejd, null); return; }

            // Characters with stored player data are drawn from a temporary profile; the rest fall
            // back to the default model.
            PlayerProfile profile = null;
            if (c["playerData"] != null)
            {
                // Built with no file name and not saved here; it only feeds the preview.
                profile = new PlayerProfile(null, FileHelpers.FileSource.Legacy);
                profile.SetName(want);
                // The base64 "playerData" string becomes the profile's raw bytes.
                ProfileData(profile) = System.Convert.FromBase64String((string)c["playerData"]);
            }
            // With a null profile the stock preview shows its default model, which the looks below
            // then dress.
            SetupPreview.Invoke(fejd, new object[] { profile });
            if (profile != null) return;

            // No player data: dress the default model from the listed looks.
            Player model = PreviewInstance(fejd)?.GetComponent<Player>();
            // Returns quietly when the preview has no Player component.
            if (model == null) return;
            // Model number, hair and beard come from the listed looks; missing hair or beard keeps
            // the model's own.
            model.SetPlayerModel((int?)c["model"] ?? 0);
            if (!string.IsNullOrEmpty((string)c["hair"])) model.SetHair((string)c["hair"]);
            if (!string.IsNullOrEmpty((string)c["beard"])) model.SetBeard((string)c["beard"]);
            model.SetSkinColor(Vec((Newtonsoft.Json.Linq.JArray)c["skin"]));
            model.SetHairColor(Vec((Newtonsoft.Json.Linq.JArray)c["hairColor"]));
        }

        /// <summary>
        /// Anything other than a three-element array falls back to white, (1, 1, 1).
        /// </summary>
        private static Vector3 Vec(Newtonsoft.Json.Linq.JArray a) =>
            a != null && a.Count == 3 ? new Vector3((float)a[0], (float)a[1], (float)a[2]) : Vector3.one;

        // --- create / enter ----------------------------------------------------------------------

        /// <summary>Marks a legacy character's row.</summary>
        internal static void LegacyBadge(RectTransform row, float x)
        {
            // Sits at SideWidth - 170, 80 px wide, in the legacy colour.
            var t = UiKit.RowText(row, "Legacy", TextStyle.BodyBold, SideWidth - 170f, 80f,
                LegacyColor, false, 24f, 11f);
            t.supportRichText = false;
        }

        /// <summary>Marks a GM character's row.</summary>
        internal static void GmBadge(RectTransform row, float x)
        {
            // Sits at SideWidth - 150, 60 px wide, in a fixed red.
            var t = UiKit.RowText(row, "GM", TextStyle.BodyBold, SideWidth - 150f, 60f,
                new Color(1f, .25f, .2f), false, 24f, 11f);
            t.supportRichText = false;
        }

        /// <summary>
        /// Shared with other views that mark legacy characters.
        /// </summary>
        internal static readonly Color LegacyColor = new Color(.91f, .78f, .45f);

        public static void StartCreate()
        {
            FejdStartup fejd = FejdStartup.instance;
            // Creation needs a signed-in realm, since the server creates the character.
            if (fejd == null || Realm?.Token == null) return;
            // Set before opening the creator so Tick hides the windows and the bar shows the
            // creator label.
            Creating = true;
            _status = "";
            _previewOf = null;
            fejd.OnCharacterNew();      // the stock creator, its own background and flow
            // The rebuild draws the label over the creator.
            Dirty();
        }

        /// <summary>The stock "Create" click with our name and our class: the server applies both again.</summary>
        [HarmonyPatch(typeof(FejdStartup), "OnNewCharacterDone"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool FejdStartup_OnNewCharacterDone(FejdStartup __instance)
        {
            // Outside our creation, the stock handler runs as normal.
            if (!Creating || Realm == null) return true;

            // The creator's preview model holds the looks the player picked.
            Player model = PreviewInstance(__instance)?.GetComponent<Player>();
            // The name comes from the creator's name field, trimmed.
            string name = ((TMPro.TMP_InputField)__instance.m_csNewCharacterName).text.Trim();
            // Model 0 is used when there is no preview model.
            int number = model != null ? model.GetPlayerModel() : 0;

            // A non-zero model number always sends "BeardNone"; missing hair defaults to "Hair1"
            // and missing colours to white.
            LobbyClient.Create(Realm, name, CharacterCreation.ChosenClass,
                number,
                ((Humanoid)model)?.GetHair() ?? "Hair1",
                number != 0 ? "BeardNone" : (((Humanoid)model)?.GetBeard() ?? "BeardNone"),
                model != null ? SkinColor(model) : Vector3.one,
                model != null ? HairColor(model) : Vector3.one,
                (created) =>
                {
                    // On success the creator closes, the new name is chosen and the preview is
                    // redrawn for it.
                    _createGm = false;
                    Creating = false;
                    __instance.m_newCharacterPanel.SetActive(false);
                    _character = created;
                    _status = created + " was created. Enter the world when you're ready.";
                    _previewOf = null;
                    Dirty();
                },
                error => { _status = error; Dirty(); },
                _createGm);
            // Shown until the server's success or error callback replaces it.
            _status = "Creating...";
            Dirty();
            // Returning false skips the stock handler, so no local profile is created.
            return false;
        }

        [HarmonyPatch(typeof(FejdStartup), "OnNewCharacterCancel"), HarmonyPrefix]
        private static bool FejdStartup_OnNewCharacterCancel(FejdStartup __instance)
        {
            // Only cancels our own creation; otherwise the stock cancel runs.
            if (!Creating) return true;
            Creating = false;
            _createGm = false;
            // Closing the creator here returns to the panel, which Tick shows again now that
            // Creating is false.
            __instance.m_newCharacterPanel.SetActive(false);
            _status = "";
            _previewOf = null;
            Dirty();
            return false;
        }

        public static void EnterWorld()
        {
            LobbyClient.Realm realm = Realm;
            // Needs the menu, a realm and a chosen character.
            if (FejdStartup.instance == null || realm == null || _character == null) return;
            if (realm.Consent != null) return;       // the terms gate stands until it is accepted

            // No token: the vanilla join, exactly as the game does it.
            if (realm.Token == null) { JoinNow(realm); return; }

            // Clears old status so the lobby's waiting message can show.
            _status = "";
            LobbyClient.Enter(realm,
                // Join as soon as the realm has a place ready, if the player is still here with a character.
                () =>
                {
                    // Joins only if the player is still on this panel, on the same realm, with a
                    // character and not creating; otherwise the bar asks them to enter.
                    if (_open && Realm == realm && _character != null && !Creating) { JoinNow(realm); return; }
                    _status = "Your place on the realm is ready: enter the world within a minute.";
                    Dirty();
                },
                // A refusal stays on the panel with a message.
                error => { _status = error; Dirty(); });
            Dirty();                                    // the bar now says what this player is waiting for
        }

        /// <summary>The login step, with the connection target already decided.</summary>
        private static void JoinNow(LobbyClient.Realm realm)
        {
            FejdStartup fejd = FejdStartup.instance;
            if (fejd == null || realm == null || _character == null) return;

            // The placeholder profile (the account's first one, which the player never chooses)...
            PlayerProfile placeholder = Placeholder();
            // Creates the private profile list when FejdStartup has none yet.
            var profiles = Profiles(fejd) ?? (Profiles(fejd) = new List<PlayerProfile>());
            // Removes any earlier placeholder so the list holds exactly one.
            profiles.RemoveAll(x => x.GetFilename() == PlaceholderProfile);
            profiles.Add(placeholder);
            // Points the stock selection at the placeholder, which is the profile the stock start
            // uses.
            ProfileIndex(fejd) = profiles.Count - 1;

            // ...and the real character, told to the server for the whole login.
            CharacterClient.PreferredCharacter = _character;
            // The stock start connects to this dedicated address instead of showing its server
            // browser.
            QueuedJoin(fejd) = new ServerJoinData(new ServerJoinDataDedicated(realm.ConnectAddress));

            // Logs the realm name, address and character.
            Plugin.Log.LogInfo("Entering " + realm.Name + " (" + realm.Address + ") as " + _character);
            // Cleared before HideAll so Tick does not reopen the windows once the start begins.
            _open = false;
            HideAll();
            fejd.OnCharacterStart();                    // the vanilla path: database, ZNet, world
        }

        /// <summary>
        /// Travel to another realm without the panel: the placeholder profile is listed, the character
        /// preferred and the connection queued, then the stock start does the rest, as EnterWorld does.
        /// </summary>
        public static bool JoinForTravel(LobbyClient.Realm realm, string character)
        {
            // Returns false without a menu, realm or character name; otherwise it does what
            // JoinNow does without touching the panel's selection.
            FejdStartup fejd = FejdStartup.instance;
            if (fejd == null || realm == null || string.IsNullOrEmpty(character)) return false;

            PlayerProfile placeholder = Placeholder();
            var profiles = Profiles(fejd) ?? (Profiles(fejd) = new List<PlayerProfile>());
            profiles.RemoveAll(x => x.GetFilename() == PlaceholderProfile);
            profiles.Add(placeholder);
            ProfileIndex(fejd) = profiles.Count - 1;

            // The character to play is named here; the profile used is the placeholder.
            CharacterClient.PreferredCharacter = character;
            QueuedJoin(fejd) = new ServerJoinData(new ServerJoinDataDedicated(realm.ConnectAddress));

            Plugin.Log.LogInfo("Travelling to " + realm.Name + " (" + realm.Address + ") as " + character);
            _open = false;
            HideAll();
            fejd.OnCharacterStart();                    // the vanilla path: database, ZNet, world
            return true;
        }

        private static PlayerProfile Placeholder()
        {
            // Loaded from disk when it exists; the first time, it is named "Traveler" and saved,
            // so later calls load it.
            PlayerProfile p = new PlayerProfile(PlaceholderProfile, FileHelpers.FileSource.Legacy);
            if (!p.Load())
            {
                p.SetName("Traveler");
                p.Save();
            }
            return p;
        }

        /// <summary>The placeholder profile never shows in the stock profile list.</summary>
        [HarmonyPatch(typeof(SaveSystem), "GetAllPlayerProfiles"), HarmonyPostfix]
        private static void SaveSystem_GetAllPlayerProfiles(List<PlayerProfile> __result) =>
            __result?.RemoveAll(p => p.GetFilename() == PlaceholderProfile);

        // --- test harness ------------------------------------------------------------------------

        /// <summary>What a headless run may check: the window, the lobby panel and its rows, what the click path would press.</summary>
        public static object State() => new
        {
            ready = FejdStartup.instance != null && FejdStartup.instance.m_mainMenu != null && GUIManager.CustomGUIFront != null,
            open = _open,
            creating = Creating,
            adding = _adding,
            realm = _realm,
            character = _character,
            status = _status,
            message = LobbyClient.Message,
            busy = LobbyClient.Busy,
            queued = LobbyClient.Queued?.Address,
            queueLine = LobbyClient.Queued != null && LobbyClient.Queued.Waiting ? QueueText(LobbyClient.Queued) : null,
            realms = LobbyClient.Realms.Select(r => new
            {
                name = r.Name, address = r.Address, status = r.Status, players = r.Players, max = r.Max,
                ping = r.Ping, version = r.Version, token = r.Token != null, inWorld = r.InWorld,
                awaitingTerms = r.Consent != null, declinedTerms = r.ConsentDeclined,
                realmId = r.RealmId, displayName = r.DisplayName, isTest = r.IsTest, kind = r.Kind, listed = r.Listed, listedOnline = r.ListedOnline,
                queue = r.Queue, waiting = r.Waiting, place = r.Place, line = r.Line, eta = r.Eta,
                characters = r.Characters is Newtonsoft.Json.Linq.JArray showcase ? showcase.OfType<Newtonsoft.Json.Linq.JObject>().Select(c => new
                {
                    name = (string)c["name"], gm = (bool?)c["gm"] == true, legacy = (bool?)c["legacy"] == true,
                    cls = (string)c["cls"], level = (int?)c["level"] ?? 0, preview = c["playerData"] != null
                }).ToArray() : null
            }).ToArray(),
            previewLive = FejdStartup.instance != null && PreviewInstance(FejdStartup.instance) != null,
            realmButtons = FejdStartup.instance?.m_mainMenu == null ? null : FejdStartup.instance.m_mainMenu
                .GetComponentsInChildren<UnityEngine.UI.Button>(true)
                .Select(btn => new
                {
                    name = btn.name,
                    label = btn.GetComponentInChildren<TMPro.TMP_Text>(true)?.text
                        ?? btn.GetComponentInChildren<UnityEngine.UI.Text>(true)?.text,
                    handlers = Enumerable.Range(0, btn.onClick.GetPersistentEventCount())
                        .Select(i => btn.onClick.GetPersistentMethodName(i)).ToArray(),
                    ours = btn.gameObject == _menuButton
                }).ToArray()
        };

        /// <summary>Presses the main menu's Play button. False when the click is not actually reachable.</summary>
        public static bool ClickPlayForTest()
        {
            // Only a button that is active in the hierarchy counts; invoking it runs its
            // listeners, including the OnStartGame prefix that opens the panel.
            UnityEngine.UI.Button button = _menuButton != null && _menuButton.activeInHierarchy
                ? _menuButton.GetComponent<UnityEngine.UI.Button>() : null;
            button?.onClick.Invoke();
            return button != null;
        }

        public static void SelectForTest(int realm, string character)
        {
            // Uses the same SelectRealm path a click does, then forces the character name.
            if (realm >= 0) SelectRealm(realm);
            if (character != null) { _character = character; Dirty(); }
        }

        /// <summary>Types a name into the stock creator's character name field.</summary>
        public static void SetCreatorName(string name)
        {
            // Writes straight to the creator's name field that the OnNewCharacterDone prefix
            // reads.
            if (FejdStartup.instance != null) ((TMPro.TMP_InputField)FejdStartup.instance.m_csNewCharacterName).text = name;
        }

        /// <summary>
        /// Arms the same confirmation the Delete footer button does.
        /// </summary>
        public static void ArmDelete(string name) { _deleting = name; Dirty(); }

        public static void ConfirmDelete(string typed)
        {
            // Passes the typed text as given, unlike the button path, which trims it.
            if (Realm == null || _deleting == null) return;
            LobbyClient.Delete(Realm, _deleting, typed, e => { _status = e; Dirty(); });
            _deleting = null;
            _character = null;
            Dirty();
        }
    }
}
