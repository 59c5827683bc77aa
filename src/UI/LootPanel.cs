/*
 * Draws a side window listing three loot sources: master-loot items waiting for the local player
 * to assign, roll prompts waiting on a Need/Greed/Pass choice, and the player's own pending loot.
 * Create must run once before Tick, which is driven every frame. Tick works out whether the window
 * is open and visible, handles focus (loot key, pad, Escape, hiding) and the take hotkeys, and
 * rebuilds every row when the sources' combined version or clickability changes. Countdown texts
 * registered through Live during a rebuild are refreshed by Tick four times a second until the
 * next rebuild replaces them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Loot;
using ValheimMMO.Party;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The loot window: pending master loot, the rolls you are waiting on, and your own loot.
    /// It can be focused with the loot key, which blocks game input until it is closed.
    /// </summary>
    public static class LootPanel
    {
        /// <summary>
        /// Used both as the root width and, minus Pad on each side, as the row width: 440 - 16 - 16
        /// = 408.
        /// </summary>
        private const float Width = 440f;
        private const float RowHeight = 52f;
        private const float RollHeight = 88f;
        /// <summary>
        /// Personal loot rows beyond this count are summarised as a single "...and N more" note.
        /// </summary>
        private const int MaxLootRows = 6;
        private const float Pad = 16f;

        /// <summary>
        /// Null until Create succeeds; Tick does nothing while it is null.
        /// </summary>
        private static RectTransform _root;
        private static RectTransform _content;
        /// <summary>
        /// Combined version last drawn; Create resets it to -1 so a fresh panel is compared against
        /// a stale value on its first visible Tick.
        /// </summary>
        private static int _builtVersion = -1;
        private static bool _builtClickable;
        private static bool _focused;
        // Focus given up while the window was only hidden (map, HUD off, no player) with loot left.
        private static bool _refocus;
        /// <summary>
        /// Unscaled time of the next countdown refresh, so refreshes keep running when game time is
        /// scaled.
        /// </summary>
        private static float _nextTimers;
        /// <summary>
        /// Countdown labels and the functions that produce their text; cleared by every Rebuild
        /// because the labels it holds are destroyed with their rows.
        /// </summary>
        private static readonly List<KeyValuePair<Text, Func<string>>> LiveTexts =
            new List<KeyValuePair<Text, Func<string>>>();

        public static bool IsFocused => _focused;

        /// <summary>
        /// Builds the empty window anchored at the left middle of the canvas with a top-left pivot;
        /// the 200 height is only a starting size, since Rebuild sets the real height.
        /// </summary>
        public static void Create()
        {
            if (UiKit.Canvas == null)
            {
                return;
            }
            _root = UiKit.Rect("ValheimMMO_LootPanel", UiKit.Canvas, new Vector2(0f, 0.5f),
                new Vector2(20f, 170f), new Vector2(Width, 200f), pivot: new Vector2(0f, 1f));
            UiKit.Plate(_root, 0.95f, true);
            RectTransform backing = UiKit.Stretch("Backing", _root, 2f);
            UiKit.Img(backing, null, new Color(0.07f, 0.05f, 0.04f, 1f)).raycastTarget = false;
            // Fixes the backing at sibling index 1 of the draw order; Content, added afterwards,
            // draws above it.
            backing.SetSiblingIndex(1);
            _content = UiKit.Stretch("Content", _root, 0f);
            _builtVersion = -1;
            _focused = _refocus = false;
            // Starts hidden and unfocused; Tick shows it once there is loot to show.
            _root.gameObject.SetActive(false);
        }

        public static void Tick()
        {
            if (_root == null)
            {
                return;
            }
            // Open means any of the three sources has entries; visible additionally needs a local
            // player, a HUD the user has not hidden, and no large map.
            bool open = LootWindow.Entries.Count > 0 || LootRolls.Prompts.Count > 0 ||
                        MasterLoot.Pending.Count > 0;
            bool visible = open && Player.m_localPlayer != null && Hud.instance != null &&
                           !Hud.IsUserHidden() &&
                           !(Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large);

            // Escape closes the window while it has focus. Hiding gives focus up too; it comes
            // back when the window shows again with loot left.
            if (!open) _refocus = false;
            // Example: with loot focused, opening the large map makes visible false while open
            // stays true, so _refocus is set and focus drops; closing the map takes the next
            // branch and focus returns. If the loot empties meanwhile, the line above clears
            // _refocus.
            if (_focused && (!visible || ZInput.GetKeyDown(KeyCode.Escape)))
            {
                _refocus = !visible && open;
                SetFocus(false);
            }
            else if (_refocus && visible)
            {
                _refocus = false;
                SetFocus(true);
            }
            else if (visible &&
                     ((Plugin.LootKey.Value != KeyCode.None && ZInput.GetKeyDown(Plugin.LootKey.Value)) ||
                      (ValheimMMO.UI.Pad.PadConfig.InUse && ValheimMMO.UI.Pad.MmoInput.Down("LootFocus"))) &&
                     !SettingsPanel.Capturing && CanToggle())
            {
                // Toggles, unless chat, console, a text prompt, a menu or key capture in settings
                // is active, so typing a bound key does not grab focus.
                SetFocus(!_focused);
            }

            // Loot hotkeys. Shift with the take-all key takes only gear.
            if (visible && LootWindow.Entries.Count > 0 && !SettingsPanel.Capturing && CanToggle())
            {
                bool shift = UnityEngine.Input.GetKey(KeyCode.LeftShift) ||
                             UnityEngine.Input.GetKey(KeyCode.RightShift);
                // Because the gear test runs first, Shift with the take-all key always routes to
                // TakeGear and never to TakeAll.
                if (Pressed(Plugin.LootTakeGearKey) || (shift && Pressed(Plugin.LootTakeAllKey)))
                {
                    LootWindow.TakeGear();
                }
                else if (Pressed(Plugin.LootTakeAllKey))
                {
                    LootWindow.TakeAll();
                }
            }
            // Only changes the active state on a transition rather than every frame.
            if (_root.gameObject.activeSelf != visible)
            {
                _root.gameObject.SetActive(visible);
            }
            if (!visible)
            {
                return;
            }

            // Clickable while focused, or while the inventory is open.
            bool clickable = _focused || InventoryGui.IsVisible();
            // Packs the three version counters into one int: LootWindow 2, LootRolls 5, MasterLoot
            // 7 give 2000000 + 5000 + 7 = 2005007.
            int version = (LootWindow.Version * 1000000) + (LootRolls.Version * 1000) + MasterLoot.Version;
            // Rebuilds on a content change and also when clickability flips, since every button's
            // enabled state is fixed at build time.
            if (version != _builtVersion || clickable != _builtClickable)
            {
                _builtVersion = version;
                _builtClickable = clickable;
                Rebuild(clickable);
            }

            // Throttles countdown updates to one pass every 0.25 seconds.
            if (Time.unscaledTime < _nextTimers)
            {
                return;
            }
            _nextTimers = Time.unscaledTime + 0.25f;
            foreach (KeyValuePair<Text, Func<string>> live in LiveTexts)
            {
                // Skips labels that Unity reports as destroyed.
                if (live.Key != null)
                {
                    string value = live.Value();
                    if (live.Key.text != value)
                    {
                        live.Key.text = value;
                    }
                }
            }
        }

        /// <summary>Tap-to-fire. Skips while alt is held.</summary>
        private static bool Pressed(ConfigEntry<KeyCode> key)
        {
            // False when the entry is missing or unbound, and while either Alt key is held so Alt
            // combinations do not fire loot actions.
            return key != null && key.Value != KeyCode.None && ZInput.GetKeyDown(key.Value) &&
                   !ZInput.GetKey(KeyCode.LeftAlt) && !ZInput.GetKey(KeyCode.RightAlt);
        }

        private static string KeyHint(ConfigEntry<KeyCode> key)
        {
            // Rich-text suffix for button labels; empty when the key is unbound.
            return key != null && key.Value != KeyCode.None
                ? "  <color=#ada18c>[" + WowHud.ActionBar.KeyLabel(key.Value) + "]</color>"
                : "";
        }

        private static bool CanToggle()
        {
            // False while chat has focus or the console, a text input or the menu is showing.
            return !(Chat.instance != null && Chat.instance.HasFocus()) &&
                   !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible();
        }

        private static void SetFocus(bool focused)
        {
            // Returning early on no change keeps BlockInput and the window-stack push from being
            // applied twice.
            if (_focused == focused)
            {
                return;
            }
            _focused = focused;
            Jotunn.Managers.GUIManager.BlockInput(focused);
            // While focused the window sits on the window stack, so it closes like any other window.
            if (focused)
            {
                // The stack's close callback runs SetFocus(false), which in turn removes this same
                // "loot" frame.
                ValheimMMO.UI.Pad.MmoWindowStack.PushFrame("loot", () => SetFocus(false), null, _root);
            }
            else
            {
                ValheimMMO.UI.Pad.MmoWindowStack.RemoveFrame("loot");
            }
        }

        /// <summary>
        /// Clears and redraws the whole window top-down, carrying a running y that starts at Pad;
        /// the final y plus Pad becomes the window height.
        /// </summary>
        private static void Rebuild(bool clickable)
        {
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(_content.GetChild(i).gameObject);
            }
            LiveTexts.Clear();
            // The tooltip is hidden because the rows it was attached to are being destroyed.
            ItemTooltip.Hide();

            float y = Pad;
            RectTransform header = UiKit.TopRow("Title", _content, y - 4f, 32f, Pad, Pad);
            // Heading priority: master loot first, then rolls, then plain loot.
            string heading = MasterLoot.Pending.Count > 0 ? "Master loot"
                : LootRolls.Prompts.Count > 0 ? "Roll for loot" : "Loot";
            UiKit.Fill(header, heading, TextStyle.Header, Theme.GoldBright);
            // Clickable and focused shows Esc; clickable only because the inventory is open shows
            // nothing; otherwise it names the loot key, or falls back to opening bags when no key
            // is bound.
            string hint = clickable
                ? (_focused ? "Esc to close" : "")
                : (Plugin.LootKey.Value != KeyCode.None
                    ? "[" + WowHud.ActionBar.KeyName(Plugin.LootKey.Value) + "] to interact"
                    : "Open your bags to click");
            UiKit.Fill(header, hint, TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleRight);
            y += 36f;

            if (MasterLoot.Pending.Count > 0)
            {
                y = MasterRows(y, clickable);
            }

            if (LootRolls.Prompts.Count > 0)
            {
                // With no local player the class id is empty, which is what CanNeed then sees for
                // the Need button.
                string classId = Player.m_localPlayer != null
                    ? Core.ProgressionData.Get(Player.m_localPlayer).ClassId : "";
                // Iterates a snapshot, so a Choose call that edits Prompts cannot disturb the
                // loop; each lambda captures its own prompt.
                foreach (LootRolls.Prompt prompt in LootRolls.Prompts.ToArray())
                {
                    ItemRole role = ItemRoles.RoleOf(prompt.Item);
                    // The row edge takes the item's rarity colour.
                    RectTransform row = UiKit.Row(_content, y, RollHeight, false, null, Pad, Pad,
                        Theme.Rarity(LootRoller.GetRarity(prompt.Item)));
                    ItemTooltip.Attach(row.gameObject, () => prompt.Item);
                    Icon(row, prompt.Item, 44f, 8f, 0f);

                    // Text columns start at 8 + 52 + 10 = 70; the name gets 338 - 120 - 4 = 214,
                    // and the info badge sits at 70 + 218 = 288, 120 wide, ending at 408, the row
                    // width.
                    float badge = 120f;
                    float body = 338f;
                    UiKit.OneLine(UiKit.Fill(UiKit.Box("Name", row, 8f + 52f + 10f, 8f, body - badge - 4f, 24f),
                        ItemCodec.DisplayName(prompt.Item), TextStyle.BodyBold, Theme.Text), 4);
                    Live(UiKit.OneLine(UiKit.Fill(UiKit.Box("Info", row, 8f + 52f + 10f + body - badge, 8f, badge, 24f),
                        "", TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleRight), 4),
                        () => ItemRoles.Label(role) + "  " + Mathf.CeilToInt(prompt.ExpiresAt - Time.time) + "s");

                    RectTransform buttons = UiKit.Box("Buttons", row, 8f + 52f + 10f, 40f, body, 30f);
                    float bx = 0f;
                    // Need appears only when the local class can need the item; otherwise Greed
                    // and Pass shift left into its place.
                    if (ItemRoles.CanNeed(prompt.Item, classId))
                    {
                        bx += RollButton(buttons, "Need", ButtonKind.Primary, bx, clickable,
                            () => LootRolls.Choose(prompt, RollChoice.Need));
                    }
                    bx += RollButton(buttons, "Greed", ButtonKind.Secondary, bx, clickable,
                        () => LootRolls.Choose(prompt, RollChoice.Greed));
                    RollButton(buttons, "Pass", ButtonKind.Secondary, bx, clickable,
                        () => LootRolls.Choose(prompt, RollChoice.Pass));
                    // Each roll row advances 88 plus a 6 gap.
                    y += RollHeight + 6f;
                }
                y += 6f;
            }

            if (LootWindow.Entries.Count > 0)
            {
                // The section header is only needed to separate personal loot from roll rows above
                // it.
                if (LootRolls.Prompts.Count > 0)
                {
                    UiKit.SectionHeader(_content, y, "Your loot", null, Pad, Pad);
                    y += 34f;
                }
                int rows = 0;
                foreach (LootWindow.Entry entry in LootWindow.Entries.ToArray())
                {
                    // Counts before comparing, so the seventh entry breaks the loop and exactly
                    // six rows are drawn.
                    if (rows++ >= MaxLootRows)
                    {
                        break;
                    }
                    RectTransform row = UiKit.Row(_content, y, RowHeight, false, null, Pad, Pad,
                        LootRoller.HasRarity(entry.Item)
                            ? Theme.Rarity(LootRoller.GetRarity(entry.Item)) : (Color?)null);
                    ItemTooltip.Attach(row.gameObject, () => entry.Item);
                    Icon(row, entry.Item, 40f, 6f, 0f);
                    // Stops short of Take, so a long name never runs under the button.
                    float bodyW = 256f;
                    UiKit.OneLine(UiKit.Fill(UiKit.Box("Name", row, 6f + 40f + 10f, 5f, bodyW, 24f),
                        ItemCodec.DisplayName(entry.Item), TextStyle.BodyBold, Theme.Text), 4);
                    Live(UiKit.OneLine(UiKit.Fill(UiKit.Box("Left", row, 6f + 40f + 10f, 29f, bodyW, 18f),
                        "", TextStyle.Caption, Theme.TextDim), 4),
                        () => FormatTime(entry.ExpiresAt - Time.time) + " left");
                    UiKit.RowButton(row, "Take", 8f, 80f, () => LootWindow.Take(entry),
                        clickable, ButtonKind.Primary);
                    y += RowHeight + 6f;
                }
                if (LootWindow.Entries.Count > MaxLootRows)
                {
                    // With nine entries this reads "...and 3 more".
                    UiKit.Note(_content, y, "...and " + (LootWindow.Entries.Count - MaxLootRows) + " more",
                        22f, TextAnchor.MiddleLeft, null, Pad, Pad);
                    y += 26f;
                }

                y += 4f;
                RectTransform actions = UiKit.TopRow("Actions", _content, y, 40f, Pad, Pad);
                // Take all sits at x 0 and Take gear at x 128, leaving a 6 gap after the 122-wide
                // first button.
                UiKit.PlaceInRow(UiKit.Button(actions, "Take all" + KeyHint(Plugin.LootTakeAllKey),
                    ButtonKind.Primary, LootWindow.TakeAll, clickable, false, 122f).transform,
                    0f, 122f, 40f, false);
                // Labels Take gear with its own key if bound, else with Shift plus the take-all
                // key, matching the Shift route in Tick, else with nothing.
                string shiftTap = Plugin.LootTakeGearKey != null && Plugin.LootTakeGearKey.Value != KeyCode.None
                    ? KeyHint(Plugin.LootTakeGearKey)
                    : Plugin.LootTakeAllKey != null && Plugin.LootTakeAllKey.Value != KeyCode.None
                        ? "  <color=#ada18c>[Shift+" + WowHud.ActionBar.KeyLabel(Plugin.LootTakeAllKey.Value) + "]</color>"
                        : "";
                // Greyed out while there is no gear to take.
                UiKit.PlaceInRow(UiKit.Button(actions, "Take gear" + shiftTap, ButtonKind.Secondary,
                    LootWindow.TakeGear, clickable && LootWindow.AnyGear,
                    false, 122f).transform, 128f, 122f, 40f, false);
                // Leaving the loot on the ground also gives up focus.
                UiKit.PlaceInRow(UiKit.Button(actions, "Leave on ground", ButtonKind.Secondary,
                    () => { LootWindow.DropAll(); SetFocus(false); }, clickable,
                    false, 150f).transform, 0f, 150f, 40f, true);
                y += 40f;
            }

            _root.sizeDelta = new Vector2(Width, y + Pad);
        }

        /// <summary>
        /// Draws one 112-high row per pending master-loot item and returns the y below them plus 6.
        /// </summary>
        private static float MasterRows(float y, bool clickable)
        {
            const float rowHeight = 112f;
            MasterLoot.Entry[] pending = MasterLoot.Pending.ToArray();
            for (int i = 0; i < pending.Length; i++)
            {
                MasterLoot.Entry entry = pending[i];
                RectTransform row = UiKit.Row(_content, y, rowHeight, false, null, Pad, Pad,
                    Theme.Rarity(LootRoller.GetRarity(entry.Item)));
                ItemTooltip.Attach(row.gameObject, () => entry.Item);
                Icon(row, entry.Item, 44f, 8f, 0f);
                float badge = 60f;
                float body = 338f;
                UiKit.OneLine(UiKit.Fill(UiKit.Box("Name", row, 8f + 52f + 10f, 8f, body - badge - 4f, 24f),
                    ItemCodec.DisplayName(entry.Item), TextStyle.BodyBold, Theme.Text), 4);
                Live(UiKit.OneLine(UiKit.Fill(UiKit.Box("Info", row, 8f + 52f + 10f + body - badge, 8f, badge, 24f),
                    "", TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleRight), 4),
                    () => FormatTime(entry.ExpiresAt - Time.time));

                // Puts members with a matching soft reserve first, then those with no refusal,
                // since ordering a bool puts true first descending and false first ascending; only
                // the top three get quick buttons.
                List<PartyMember> members = MasterLoot.Candidates(entry)
                    .OrderByDescending(m => {
                        List<string> r0;
                        return SoftReserve.Reserves.TryGetValue(m.Key, out r0)
                            && r0.Any(r => SoftReserve.Matches(r, entry.Item)); })
                    .ThenBy(m => MasterLoot.Refusal(entry, m) != null)
                    .Take(3)
                    .ToList();
                for (int j = 0; j < members.Count; j++)
                {
                    PartyMember m = members[j];
                    // Quick buttons step 102 apart from x 70: 70, 172, 274, the last ending at
                    // 370.
                    RectTransform cell = UiKit.Box("Give" + j, row, 8f + 52f + 10f + j * 102f, 40f, 96f, 30f);
                    bool reserved = SoftReserve.Reserves.TryGetValue(m.Key, out List<string> reserve)
                        && reserve.Any(r => SoftReserve.Matches(r, entry.Item));
                    // A reserve or a class that can need the item marks the button as primary.
                    bool suited = reserved || ItemRoles.CanNeed(entry.Item, m.ClassId);
                    UiKit.PlaceInRow(UiKit.Button(cell, reserved ? m.Name + " (SR)" : m.Name,
                        suited ? ButtonKind.Primary : ButtonKind.Secondary,
                        () => MasterLoot.Assign(entry, m),
                        clickable && MasterLoot.Refusal(entry, m) == null,
                        true, 96f).transform, 0f, 96f, 30f, false);
                }
                // The second line of buttons sits at y 74, below the quick buttons at 40; Roll
                // starts at 70 + 198 + 6 = 274.
                UiKit.PlaceInRow(UiKit.Button(UiKit.Box("More", row, 8f + 52f + 10f, 8f + 66f, 198f, 30f),
                    "All " + PartyManager.Members.Count + " members...", ButtonKind.Secondary,
                    () => MasterLootWindow.Open(entry), clickable, true, 198f).transform, 0f, 198f, 30f, false);
                UiKit.PlaceInRow(UiKit.Button(UiKit.Box("Roll", row, 8f + 52f + 10f + 198f + 6f, 8f + 66f, 96f, 30f),
                    "Roll", ButtonKind.Secondary, () => MasterLoot.Roll(entry), clickable, true, 96f).transform,
                    0f, 96f, 30f, false);
                y += rowHeight + 6f;
            }
            return y + 6f;
        }

        /// <summary>An item slot icon with its rarity and stack count.</summary>
        private static UiKit.SlotView Icon(RectTransform row, ItemDrop.ItemData item, float size, float x, float y)
        {
            // Places the slot at x, then nudges it vertically by y.
            var view = UiKit.Slot(row, size, item.GetIcon());
            UiKit.PlaceInRow(view.Root, x, size, size, false);
            view.Root.anchoredPosition += new Vector2(0f, y);
            if (LootRoller.HasRarity(item))
            {
                UiKit.SetRarity(view, Theme.Rarity(LootRoller.GetRarity(item)), (int)LootRoller.GetRarity(item));
            }
            // Stack counts show only above one, so single items have no number.
            if (item.m_stack > 1)
            {
                view.Count.text = item.m_stack.ToString();
            }
            return view;
        }

        /// <summary>
        /// Returns the x advance for the next button: 96 width plus an 8 gap, giving 0, 104, 208
        /// for three buttons.
        /// </summary>
        private static float RollButton(RectTransform parent, string label, ButtonKind kind,
            float x, bool enabled, Action click)
        {
            UiKit.PlaceInRow(UiKit.Button(parent, label, kind, click, enabled,
                true, 96f).transform, x, 96f, 30f, false);
            return 104f;
        }

        private static string FormatTime(float seconds)
        {
            // Clamps at zero and rounds up: 59.2 becomes 60 and prints "1:00", 125 prints "2:05",
            // -3 prints "0s".
            int s = Mathf.Max(0, Mathf.CeilToInt(seconds));
            return s < 60 ? s + "s" : (s / 60) + ":" + (s % 60).ToString("00");
        }

        private static void Live(Text text, Func<string> content)
        {
            // Sets the text immediately so the label is not blank until the next refresh pass in
            // Tick.
            text.text = content();
            LiveTexts.Add(new KeyValuePair<Text, Func<string>>(text, content));
        }
    }
}
