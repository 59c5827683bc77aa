/*
 * Shows a character list or a creation form while CharacterClient reports that a character is
 * being chosen, and hides the game HUD during that time. Tick opens or closes the window and
 * rebuilds its content when a signature built from CharacterClient.Version, the creation flag and
 * ListReceived differs from _built. Button handlers set _built to -1 or flip _creating, so the
 * rebuild happens on the next Tick and not inside the click. Each rebuild makes a new name field,
 * which is why the typed text is copied to _nameText first. Harmony postfixes on Hud.Update and
 * Minimap.Update hide the HUD, enemy HUD and small minimap, and a prefix on UpdateBlackScreen
 * skips the game's loading-screen handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Server;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Character selection and creation window, with a class picker and look options.
    /// </summary>
    [HarmonyPatch]
    public static class CharacterSelectPanel
    {
        private const float Width = 760f;
        private const float Height = 720f;
        private const float RowH = 64f;
        /// <summary>
        /// Kept between openings and recreated only when no longer Alive.
        /// </summary>
        private static UiWindow _win;
        private static bool _creating;
        /// <summary>
        /// _selected holds the chosen character's name; _deleteArmed holds the name whose Delete
        /// was clicked once, and a second click on that same name confirms.
        /// </summary>
        private static string _selected;
        private static string _deleteArmed;
        private static InputField _nameInput;
        /// <summary>
        /// Holds the typed name across rebuilds, because each rebuild replaces the InputField.
        /// </summary>
        private static string _nameText = "";
        private static int _classIndex;
        /// <summary>
        /// 0 is shown as Masculine and 1 as Feminine; only 0 gets a beard picker.
        /// </summary>
        private static int _model;
        private static int _hairIndex;
        private static int _beardIndex;
        private static int _skinIndex;
        private static int _hairColorIndex;
        private static List<string> _hairs;
        private static List<string> _beards;
        /// <summary>
        /// Signature of the content last built; -1 forces a rebuild on the next Tick.
        /// </summary>
        private static int _built = -1;
        private static bool _creatingGm;
        private const float PickerX = 170f;

        /// <summary>
        /// Indexed together with SkinNames by _skinIndex, so both arrays must keep the same length;
        /// the same holds for HairColors and HairColorNames.
        /// </summary>
        private static readonly Vector3[] Skins =
        {
            new Vector3(1f, 1f, 1f), new Vector3(0.9f, 0.78f, 0.68f),
            new Vector3(0.7f, 0.55f, 0.43f), new Vector3(0.48f, 0.36f, 0.28f)
        };

        private static readonly string[] SkinNames = {"Fair", "Light", "Tan", "Dark"};

        private static readonly Vector3[] HairColors =
        {
            new Vector3(1f, 0.85f, 0.55f), new Vector3(0.6f, 0.42f, 0.25f),
            new Vector3(0.25f, 0.18f, 0.12f), new Vector3(0.75f, 0.32f, 0.15f),
            new Vector3(0.75f, 0.75f, 0.75f)
        };

        private static readonly string[] HairColorNames =
            {"Blond", "Brown", "Black", "Red", "Grey"};

        /// <summary>
        /// Builds a new list on every access, in the order of ClassRegistry.Classes.Values;
        /// _classIndex relies on that order staying the same between rebuilds.
        /// </summary>
        private static List<ClassDef> Classes => ClassRegistry.Classes.Values.ToList();

        public static bool IsOpen => _win != null && _win.IsOpen;

        public static void Tick()
        {
            bool want = CharacterClient.Selecting && !CharacterClient.AutoSelecting
                && GUIManager.CustomGUIFront != null;
            if (want && !IsOpen) Open();
            else if (!want && IsOpen) Close();
            if (!IsOpen) return;
            // Rebuild only when something that changes what is drawn actually changed.
            int sig = CharacterClient.Version * 10 + (_creating ? 1 : 0)
                + (CharacterClient.ListReceived ? 2 : 0);
            if (sig != _built) Rebuild(sig);
        }

        private static void Open()
        {
            if (_win == null || !_win.Alive)
            {
                _win = UiWindow.Create("CharacterSelect", Width, Height);
                _win.SetBackdrop(Theme.BackdropDeep);
            }
            _win.Open();
            // Forces the first Tick after opening to build content.
            _built = -1;
        }

        private static void Close()
        {
            if (_win == null) return;
            _win.Close(true);
            // Leaves creation mode so a later opening starts at the list.
            _creating = false;
        }

        private static void Rebuild(int sig)
        {
            // Saves the text before the old field is dropped by the new content.
            if (_nameInput != null) _nameText = _nameInput.text;
            _nameInput = null;
            _built = sig;
            string realm = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
            _win.SetTitle(_creating ? (_creatingGm ? "Create a GM character" : "Create a character") : "Choose your character", "Realm: " + realm);
            var c = _win.NewContent();
            _win.NewFooter();
            // Until the list arrives only a waiting note is shown, with no footer buttons.
            if (!CharacterClient.ListReceived)
            {
                var wait = new Flow(c, 0f, 0f, 0f);
                wait.Note("Asking the server for your characters...", 60f, TextAnchor.MiddleCenter);
                _win.NoFooter();
                return;
            }
            if (_creating) BuildCreate(c);
            else BuildList(c);
        }

        private static void ShowMessage(RectTransform root, float y)
        {
            // Rich text is off so the server's message shows literally; lines wrap and extra lines
            // are cut.
            if (string.IsNullOrEmpty(CharacterClient.Message) || !CharacterClient.ListReceived) return;
            var msg = UiKit.Fill(UiKit.Box("ServerMessage", root, 40f, y,
                    _win.ContentWidth - 80f, 56f), CharacterClient.Message, TextStyle.BodyBold,
                Theme.GoldBright, TextAnchor.MiddleCenter);
            msg.supportRichText = false;
            msg.horizontalOverflow = HorizontalWrapMode.Wrap;
            msg.verticalOverflow = VerticalWrapMode.Truncate;
        }

        private static void BuildList(RectTransform root)
        {
            var chars = CharacterClient.List;
            // Keeps the selection if that name still exists, else picks the first character, or
            // null when the list is empty.
            if (_selected == null || chars.All(c => c.Name != _selected))
                _selected = chars.FirstOrDefault()?.Name;
            var flow = new Flow(root, 0f, 40f, 40f);
            // gmCount holds MaxSlots minus the characters that are neither GM nor Legacy. Example:
            // MaxSlots 4 with two normal characters and one GM gives 2.
            int gmCount = CharacterClient.MaxSlots - chars.Count(c => !c.Gm && !c.Legacy);
            // Draws at least MaxSlots rows, plus one extra row past the characters when gmCount is
            // positive. Example: MaxSlots 4 and five characters with gmCount 1 give six rows, the
            // sixth offering creation.
            for (int i = 0; i < Mathf.Max(CharacterClient.MaxSlots, chars.Count + (gmCount > 0 ? 1 : 0)); i++)
            {
                var ch = i < chars.Count ? chars[i] : null;
                bool sel = ch != null && ch.Name == _selected;
                string name = ch != null ? ch.Name : null;
                var def = ch != null ? ClassRegistry.Get(ch.ClassId) : null;
                // Tints the row with the class color when its hex string parses; otherwise the row
                // has no tint.
                Color? tint = def != null && UnityEngine.ColorUtility.TryParseHtmlString(def.ColorHex, out var tc)
                    ? tc : (Color?)null;
                // Clicking a character selects it and disarms delete; clicking an empty row opens
                // normal creation. Both force a rebuild.
                var row = flow.Row(RowH, sel, ch != null ? () => { _selected = name; _deleteArmed = null; _built = -1; }
                    : (Action)(() => { _creatingGm = false; _creating = true; _built = -1; }), 8f, tint);
                if (ch != null)
                {
                    var nameTxt = UiKit.RowText(row, ch.Name, TextStyle.BodyBold, 20f, 480f, Theme.Text, height: 24f, y: 11f);
                    nameTxt.supportRichText = false;
                    if (ch.Gm) UiKit.RowText(row, "GM", TextStyle.BodyBold, 560f, 60f,
                            new Color(1f, 0.25f, 0.2f), height: 24f, y: 11f).supportRichText = false;
                    else if (ch.Legacy) UiKit.RowText(row, "Legacy", TextStyle.BodyBold, 540f, 80f,
                            RealmPanel.LegacyColor, height: 24f, y: 11f).supportRichText = false;
                    // The class name is colored with the class hex, and falls back to "No class"
                    // when ClassRegistry has no definition.
                    var sub = UiKit.RowText(row, $"Level {ch.Level}  <color={def?.ColorHex ?? Theme.HexText}>{def?.Name ?? "No class"}</color>",
                        TextStyle.Caption, 20f, 480f, Theme.TextDim, height: 20f, y: -12f);
                }
                else
                {
                    UiKit.Fill(row, gmCount > 0 && i == chars.Count ? "+  Create a new character" : "Empty slot", TextStyle.Body,
                        Theme.TextMuted, TextAnchor.MiddleCenter);
                }
            }

            ShowMessage(root, flow.Y + 8f);
            _win.FooterButtonLeft("Leave", ButtonKind.Secondary,
                () => global::Game.instance?.Logout(true, true));
            // Enabled only while a character is selected.
            _win.FooterButton("Enter World", ButtonKind.Primary,
                () => { if (_selected != null) CharacterClient.Select(_selected); },
                _selected != null, 190f);
            // Enabled only while gmCount is positive.
            _win.FooterButton("Create New", ButtonKind.Secondary,
                () => { _creatingGm = false; _creating = true; _built = -1; }, gmCount > 0);
            // Offered only to admins who have no GM character yet.
            if (CharacterClient.Admin && !chars.Any(c => c.Gm))
                _win.FooterButton("Create GM character", ButtonKind.Secondary,
                    () => { _creatingGm = true; _creating = true; _built = -1; }, true, 230f);
            // Two-step delete: the first click arms the selected name and rebuilds so the label
            // reads "Click to confirm"; a second click on the same name sends the delete.
            _win.FooterButton(_deleteArmed != null && _deleteArmed == _selected ? "Click to confirm" : "Delete",
                ButtonKind.Danger, () =>
                {
                    if (_selected == null) return;
                    if (_deleteArmed == _selected)
                    {
                        CharacterClient.Delete(_selected);
                        _deleteArmed = null;
                        return;
                    }
                    _deleteArmed = _selected;
                    _built = -1;
                }, _selected != null);
        }

        private static void LoadLooks()
        {
            // Built once, and only after ObjectDB exists.
            if (_hairs != null || ObjectDB.instance == null) return;
            var names = ObjectDB.instance.m_items.Select(go => go.GetComponent<ItemDrop>())
                .Where(d => d != null && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Customization)
                .Select(d => d.gameObject.name).ToList();
            // Sorting by length, then by name, puts "Hair2" before "Hair10". An empty list falls
            // back to one entry, so the modulo lookups below never divide by zero.
            _hairs = names.Where(n => n.StartsWith("Hair")).OrderBy(n => n.Length).ThenBy(n => n).ToList();
            _beards = names.Where(n => n.StartsWith("Beard")).OrderBy(n => n.Length).ThenBy(n => n).ToList();
            if (_hairs.Count == 0) _hairs.Add("HairNone");
            if (_beards.Count == 0) _beards.Add("BeardNone");
        }

        private static void BuildCreate(RectTransform root)
        {
            LoadLooks();
            // Clamps the stored index into the current class list.
            var cls = Classes[Mathf.Clamp(_classIndex, 0, Classes.Count - 1)];

            float y = 0f;

            Caption(root, "Name", y);
            // Accepts up to 16 alphanumeric characters.
            _nameInput = UiKit.Input(root, "3-16 letters", _nameText, new Vector2(0f, 1f), Vector2.zero, 320f,
                InputField.ContentType.Alphanumeric, 16, 36f);
            UiKit.PlaceBox(_nameInput.transform as RectTransform, PickerX, y, 320f, 36f);
            // The Random button keeps this field in a local, so it writes to this field even after
            // _nameInput is replaced.
            var nameField = _nameInput;
            var randomBtn = UiKit.Button(root, "Random", ButtonKind.Secondary,
                () => nameField.text = NameGen.Random(nameField.text), width: 96f);
            UiKit.PlaceBox(randomBtn.transform as RectTransform, PickerX + 332f, y, 96f, 36f);
            y += 52f;

            Picker(root, "Class", $"<color={cls.ColorHex}>{cls.Name}</color>", y,
                d => { _classIndex = (_classIndex + d + Classes.Count) % Classes.Count; });
            y += 42f;
            var roleTxt = UiKit.Fill(UiKit.Box("ClassText", root, PickerX, y,
                    _win.ContentWidth - PickerX, RowH), $"{Theme.Tint(cls.Roles, Theme.HexInfo)}\n{cls.Description}",
                TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft);
            roleTxt.verticalOverflow = VerticalWrapMode.Truncate;
            y += 76f;

            // Toggles between 0 and 1 whichever arrow is pressed.
            Picker(root, "Body", _model == 0 ? "Masculine" : "Feminine", y,
                d => _model = 1 - _model);
            y += 46f;
            Picker(root, "Hair", Pretty(_hairs[_hairIndex % _hairs.Count]), y,
                d => _hairIndex = (_hairIndex + d + _hairs.Count) % _hairs.Count);
            y += 46f;
            // The beard row is skipped for model 1, so the rows below move up by 46.
            if (_model == 0)
            {
                Picker(root, "Beard", Pretty(_beards[_beardIndex % _beards.Count]), y,
                    d => _beardIndex = (_beardIndex + d + _beards.Count) % _beards.Count);
                y += 46f;
            }
            Picker(root, "Skin", SkinNames[_skinIndex], y,
                d => _skinIndex = (_skinIndex + d + Skins.Length) % Skins.Length);
            y += 46f;
            Picker(root, "Hair color", HairColorNames[_hairColorIndex], y,
                d => _hairColorIndex = (_hairColorIndex + d + HairColors.Length) % HairColors.Length);
            y += 52f;

            UiKit.Note(root, y, "Your class can't be changed later. Names are unique on this server.", 24f,
                TextAnchor.MiddleLeft, left: PickerX);

            ShowMessage(root, y + 30f);
            _win.FooterButtonLeft("Back", ButtonKind.Secondary,
                () => { _creating = false; _built = -1; });
            // Sends the trimmed name, forcing "BeardNone" for model 1, then selects the new name
            // and leaves creation mode; the flip of _creating changes the signature, so the next
            // Tick rebuilds to the list.
            _win.FooterButton("Create", ButtonKind.Primary, () =>
            {
                string nm = _nameInput.text.Trim();
                CharacterClient.Create(nm, cls.Id, _model, _hairs[_hairIndex % _hairs.Count],
                    _model == 0 ? _beards[_beardIndex % _beards.Count] : "BeardNone",
                    Skins[_skinIndex], HairColors[_hairColorIndex], _creatingGm);
                _selected = nm;
                _creating = false;
                _nameText = "";
                _nameInput.text = "";
            }, true, PickerX);
        }

        // Turns prefab names such as "HairNone" into readable labels.
        private static string Pretty(string prefab)
        {
            // None is replaced first. Example: "Hair5" becomes "Style 5".
            return prefab
                .Replace("None", " (none)")
                .Replace("Hair", "Style ")
                .Replace("Beard", "Style ");
        }

        private static void Caption(RectTransform root, string label, float y)
        {
            // Label box from x 40, 118 wide, ending before the pickers at PickerX.
            var l = UiKit.Fill(UiKit.Box("Label", root, 40f, y, 118f, 36f), label,
                TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleLeft);
            l.fontSize = 18;
        }

        private static void Picker(RectTransform root, string label, string value, float y,
            Action<int> step)
        {
            Caption(root, label, y);
            // Each arrow applies the step, then forces a rebuild so the shown value updates.
            var st = UiKit.Stepper(root, value, () => { step(-1); _built = -1; },
                () => { step(1); _built = -1; }, new Vector2(0f, 1f), Vector2.zero, 320f);
            // Moves the stepper's parent, which holds the arrows and value, into the picker
            // column.
            UiKit.PlaceBox(st.transform.parent as RectTransform, PickerX, y + 1f, 320f, 34f);
        }

        /// <summary>
        /// True while the selection window is open and no player is spawned yet; the HUD is
        /// hidden only then.
        /// </summary>
        private static bool HideHud => CharacterClient.Selecting && !CharacterClient.AutoSelecting
            && Player.m_localPlayer == null && IsOpen;

        // Minimap and EnemyHud run their own updates, so each has to be told directly.

        private static readonly AccessTools.FieldRef<Hud, GameObject> HudRoot =
            AccessTools.FieldRefAccess<Hud, GameObject>("m_rootObject");
        /// <summary>
        /// The hide state last applied, so showing again happens once at the transition.
        /// </summary>
        private static bool _hudHidden;

        // Postfix, and only setting things off when they are on.
        [HarmonyPatch(typeof(Hud), "Update")]
        [HarmonyPostfix]
        private static void Hud_Update(Hud __instance)
        {
            // Any exception is caught here, so none leaves this postfix into Hud.Update.
            try
            {
                bool want = HideHud;
                // While still hidden, hiding is applied again on every update, not only when the
                // state changes.
                if (want == _hudHidden)
                {
                    if (want) ApplyHidden(__instance);
                    return;
                }
                _hudHidden = want;
                if (want) ApplyHidden(__instance);
                else
                {
                    // When hiding ends, the HUD root and enemy HUD are turned back on once.
                    var root = HudRoot(__instance);
                    if (root != null) root.SetActive(true);
                    if (EnemyHud.instance != null && EnemyHud.instance.m_hudRoot != null)
                        EnemyHud.instance.m_hudRoot.gameObject.SetActive(true);
                }
            }
            catch (Exception) { }
        }

        private static void ApplyHidden(Hud hud)
        {
            var root = HudRoot(hud);
            if (root != null && root.activeSelf) root.SetActive(false);
            // Also hides the action progress bar.
            if (hud.m_actionProgress != null) hud.m_actionProgress.gameObject.SetActive(false);
            if (EnemyHud.instance != null && EnemyHud.instance.m_hudRoot != null)
                EnemyHud.instance.m_hudRoot.gameObject.SetActive(false);
        }

        // Keeps the small minimap hidden while the HUD is hidden.
        [HarmonyPatch(typeof(Minimap), "Update")]
        [HarmonyPostfix]
        private static void Minimap_Update(Minimap __instance)
        {
            // Follows the flag that Hud_Update sets.
            if (!_hudHidden) return;
            if (__instance.m_smallRoot != null && __instance.m_smallRoot.activeSelf)
                __instance.m_smallRoot.SetActive(false);
        }

        // While choosing a character the loading screen is hidden and the game's own
        // black-screen update is skipped.
        [HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
        [HarmonyPrefix]
        private static bool Hud_UpdateBlackScreen(Hud __instance)
        {
            // Returning true lets the original method run; returning false skips it once the
            // loading screen has been hidden.
            if (!CharacterClient.Selecting || CharacterClient.AutoSelecting) return true;
            __instance.m_loadingScreen.gameObject.SetActive(false);
            return false;
        }
    }
}
