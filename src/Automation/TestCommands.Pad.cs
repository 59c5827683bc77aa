/*
 * Runs string-named test commands that drive and inspect the live game's gamepad input, window
 * stack, radial menu and action bar, and hands back an anonymous object, dictionary or array
 * describing the outcome. TryHandlePad returns true for a command it recognises and false
 * otherwise, so a caller can try other handlers in turn. Button presses go through the PadPresser
 * object, which keeps pending releases keyed by frame number plus a watch list of button reads;
 * pad_press fills it and pad_reads reads it back. Several commands reach private game fields and
 * methods through Harmony's AccessTools reflection. TerrainZdos counts terrain-compiler ZDOs in
 * the zone of a position.
 */
using System;
using Valheim.UI;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;
using ValheimMMO.UI;
using ValheimMMO.UI.Pad;
using ValheimMMO.WowHud;
using ValheimMMO.QuickWins;
using ValheimMMO.Classes;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // ================================================================
        // GAMEPAD AUTOMATION — inject real input into the live game
        // ================================================================

        /// <summary>Gamepad test commands: claims gamepad input, presses buttons and reports pad UI state.</summary>
        static bool TryHandlePad(string cmd, JObject args, out object result)
        {
            // Starts null so an unrecognised command leaves result null when false is returned.
            result = null;
            switch (cmd)
            {
                case "pad_force":
                    // A missing "on" argument means true; false switches the input source back to
                    // mouse and keyboard.
                    bool on = (bool?)args["on"] ?? true;
                    // PadInputSource() is assigned to, so it returns a reference and this writes
                    // straight into the storage it refers to.
                    PadInputSource() = on ? ZInput.InputSource.Gamepad : ZInput.InputSource.MouseKeyboard;
                    // The four flags are read after the switch, so the caller can see whether the
                    // new source actually took effect.
                    result = new { gamepad = ZInput.IsGamepadEnabled(), active = ZInput.IsGamepadActive(),
                                   exclusive = ZInput.IsExclusiveGamepadActive(), inUse = PadConfig.InUse };
                    return true;

                case "pad_press":
                {
                    // Throws instead of returning false, so the caller gets an error for a
                    // recognised command that cannot run yet.
                    var inst = ZInput.instance ?? throw new InvalidOperationException("no ZInput");
                    string btn = (string)args["button"];
                    // Hold is a frame count, defaulting to 2 and clamped to 1..600; for example, 0
                    // becomes 1 and 1000 becomes 600.
                    int hold = Mathf.Clamp((int?)args["hold"] ?? 2, 1, 600);
                    // The "with" modifiers come before the main button in names, so they are
                    // pressed first in the loop below.
                    var mods = (args["with"] as JArray)?.Select(t => (string)t).ToArray() ?? new string[0];
                    var presser = PadPresser.Get();
                    var fired = new List<ZInput.ButtonDef>();
                    var names = new List<string>(mods.Concat(new[] { btn }));
                    // physical: also press every gamepad button bound to the same paths
                    if ((bool?)args["physical"] == true)
                    {
                        // Reads ZInput's private m_buttons dictionary to search every defined
                        // button, not only the named ones.
                        var byName = AccessTools.FieldRefAccess<ZInput, Dictionary<string, ZInput.ButtonDef>>("m_buttons")(inst);
                        // Iterates over a copy because AddRange below grows names while the loop
                        // runs.
                        foreach (var n in names.ToList())   // snapshot — we extend it below
                        {
                            var def = inst.GetButtonDef(n) ?? throw new ArgumentException($"no button '{n}'");
                            // Collects the named button's non-empty effective binding paths.
                            var paths = new HashSet<string>(def.ButtonAction.bindings.Select(x => x.effectivePath)
                                .Where(x => !string.IsNullOrEmpty(x)));
                            // Adds every gamepad-sourced button sharing any of those paths; for
                            // example, a keyboard-bound name whose path is also bound on a gamepad
                            // button pulls that gamepad button in too.
                            names.AddRange(byName.Values
                                .Where(d => d.Source == ZInput.InputSource.Gamepad
                                            && d.ButtonAction.bindings.Any(x => paths.Contains(x.effectivePath)))
                                .Select(d => d.Name));
                        }
                        // A gamepad button matches its own paths and is added a second time, so
                        // duplicates are dropped here before pressing.
                        names = names.Distinct().ToList();
                    }
                    foreach (var n in names)
                    {
                        // An unknown name throws partway through; buttons pressed earlier in the
                        // loop keep their scheduled releases.
                        var def = inst.GetButtonDef(n) ?? throw new ArgumentException($"no button '{n}'");
                        def.Press();
                        fired.Add(def);
                        // The release frame is now + hold + 1; pressed at frame 100 with hold 2,
                        // the button is released at frame 103.
                        presser.Releases.Add(new KeyValuePair<int, ZInput.ButtonDef>(Time.frameCount + hold + 1, def));
                    }
                    // Each press replaces the watch list and clears earlier reads, so pad_reads
                    // only reports what followed this press.
                    presser.Watch = (args["watch"] as JArray)?.Select(t => (string)t).ToArray() ?? new string[0];
                    presser.Reads.Clear();
                    // Watching runs three frames past the release: at frame 100 with hold 2, the
                    // release is at 103 and watching ends at 106.
                    presser.WatchUntil = Time.frameCount + hold + 4;
                    result = new { pressed = fired.Select(d => d.Name).ToArray(), frame = Time.frameCount, hold };
                    return true;
                }

                case "pad_reads":
                    // Null when no presser exists yet; otherwise each watched key's reads are
                    // joined with commas.
                    result = PadPresser.Instance == null ? null
                        : PadPresser.Instance.Reads.ToDictionary(k => k.Key, k => string.Join(",", k.Value));
                    return true;

                case "pad_state":
                {
                    // everything an exploration needs to reason about the window stack + focus
                    var stack = MmoWindowStack.Entries.Select(e => new {
                        name = e.Name, docked = e.Docked,
                        blocks = e.Window == null || e.Window.BlocksInput, has_close = e.Close != null
                    }).ToArray();
                    var top = MmoWindowStack.Top;
                    // In the windows list above, an entry without a Window object counts as
                    // blocking input.
                    result = new {
                        in_use = PadConfig.InUse,
                        windows = stack,
                        top = top?.Name,
                        consumed_frame = MmoWindowStack.BConsumedFrame,
                        frame = Time.frameCount,
                        closed = MmoWindowStack.LastClosed,
                        hud_context = MmoInput.ConsumedThisFrame,
                        typing = UiKit.Typing,
                        menu = Menu.IsVisible(), text = TextInput.IsVisible(),
                        sitting = Player.m_localPlayer != null && Player.m_localPlayer.IsSitting(),
                        in_world = MmoInput.InWorld,
                        pad_last = ActionBar.PadLastUsed,
                        sit_taps = MmoInput.SitTaps, sit_refused = MmoInput.SitRefused,
                        can_move = Player.m_localPlayer != null && Player.m_localPlayer.CanMove()
                    };
                    return true;
                }

                case "pad_bindings":
                {
                    // raw paths per button
                    var binds = new Dictionary<string, string>();
                    // Without a ZInput instance, paths stays empty and duplicates is reported as
                    // 0.
                    if (ZInput.instance != null)
                        foreach (var b in MmoInput.Bindings)
                        {
                            var d = ZInput.instance.GetButtonDef(b.Key);
                            // A binding whose button definition is missing is left out of paths
                            // but still listed in claims.
                            if (d != null) binds[b.Key] = string.Join(" ",
                                d.ButtonAction.bindings.Select(x => x.effectivePath).ToArray());
                        }
                    // Duplicates counts buttons minus distinct joined path strings; five buttons
                    // with four distinct strings give 1, and only fully identical path lists count
                    // as duplicates.
                    result = new { layout = ZInput.InputLayout.ToString(),
                                   claims = MmoInput.Bindings.ToDictionary(b => b.Key, b => b.Value),
                                   paths = binds,
                                   duplicates = ZInput.instance == null ? 0
                                       : binds.Count - binds.Values.Distinct().Count() };
                    return true;
                }

                case "pad_focus_field":
                {
                    // select and activate the top window's first text field
                    var win = MmoWindowStack.Top?.Window ?? throw new InvalidOperationException("no window on top");
                    // Passing false skips inactive children, so the first active text field in
                    // hierarchy order is chosen; none throws.
                    var field = win.Root.GetComponentsInChildren<InputField>(false).FirstOrDefault()
                        ?? throw new InvalidOperationException($"{win.Name} has no text field");
                    // Selecting alone only moves focus; ActivateInputField is also needed to start
                    // editing, as a confirm press would.
                    field.Select();
                    field.ActivateInputField();
                    result = new { window = win.Name, exercised = field.name };
                    return true;
                }

                case "pad_touch":
                    // restart the gamepad input timer as if the pad had just been used
                    HarmonyLib.AccessTools.Field(typeof(ZInput), "m_inputTimerGamepad")
                        .SetValue(ZInput.instance, System.DateTime.Now);
                    // The timer is read after the write above, so it shows the freshly set time to
                    // the millisecond.
                    result = new { timeout_before = ZInput.instance.GetLastInputTimerGamepad()
                        .ToString("HH:mm:ss.fff") };
                    return true;

                case "pad_idle":
                    // Reports the idle threshold from RealmRules so tests can compare it against
                    // pad activity.
                    result = new { seconds = ValheimMMO.Server.RealmRules.IdleSeconds };
                    return true;

                case "pad_ctx":
                    result = MmoInput.Contexts();
                    return true;

                case "pad_grid_select":
                {
                    // set the backpack selection and read the item the gamepad selection resolves to
                    var grid = InventoryGui.instance?.m_playerGrid ?? throw new InvalidOperationException("no bags");
                    // Writes InventoryGrid's private m_selected field; missing x or y default to
                    // cell (0,0).
                    AccessTools.Field(typeof(InventoryGrid), "m_selected").SetValue(grid,
                        new Vector2i((int?)args["x"] ?? 0, (int?)args["y"] ?? 0));
                    // Calls the grid's private resolver by reflection; an empty cell gives null,
                    // so item and locked come back null and false.
                    var sel = AccessTools.Method(typeof(InventoryGrid), "GetGamepadSelectedItem")
                        .Invoke(grid, null) as ItemDrop.ItemData;
                    result = new { item = sel?.m_shared.m_name, locked = sel != null && SlotLocks.IsLocked(sel) };
                    return true;
                }

                case "slot_locked":
                {
                    var p = Player.m_localPlayer ?? throw new InvalidOperationException("not in game");
                    string prefab = (string)args["prefab"] ?? "";
                    // Takes the first inventory item whose drop prefab name matches; when none
                    // does, found is false and both coordinates are -1.
                    var item = p.GetInventory().GetAllItems()
                        .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
                    result = new { found = item != null, locked = item != null && SlotLocks.IsLocked(item),
                        x = item != null ? item.m_gridPos.x : -1, y = item != null ? item.m_gridPos.y : -1 };
                    return true;
                }

                case "pad_bar_set":
                {
                    var pl = Player.m_localPlayer ?? throw new InvalidOperationException("not in game");
                    // A missing index means slot 0.
                    int idx = (int?)args["index"] ?? 0;
                    // The slot is read back after writing, so the result shows what ActionBar
                    // actually stored, not the input string.
                    ActionBar.SetSlotRaw(pl, idx, (string)args["raw"] ?? "");
                    result = new { index = idx, slot = ActionBar.SlotRaw(pl, idx) };
                    return true;
                }

                case "pad_bar_get":
                {
                    var pl = Player.m_localPlayer ?? throw new InvalidOperationException("not in game");
                    int idx = (int?)args["index"] ?? 0;
                    result = new { index = idx, slot = ActionBar.SlotRaw(pl, idx) };
                    return true;
                }

                case "pad_abilities":
                {
                    var pl = Player.m_localPlayer ?? throw new InvalidOperationException("not in game");
                    var cls = ClassRegistry.Of(pl);
                    // A player with no class gets an empty array; otherwise abilities with
                    // UnlockLevel at or below the current level are listed, so level 5 includes an
                    // ability unlocking at 5.
                    result = cls == null ? new string[0]
                        : cls.Abilities.Where(a => a.UnlockLevel <= Core.ProgressionData.Get(pl).Level).Select(a => a.Name).ToArray();
                    return true;
                }

                case "pad_open":
                {
                    // Open a pad window through its real entry path.
                    string which = (string)args["window"];
                    // The slot picker receives "A:" plus the ability name as its first argument
                    // and the bare name as its second; an unrecognised window name opens nothing
                    // and the result just reports the current top.
                    if (which == "controller") PadBindingsPanel.Open();
                    else if (which == "adventurer") ValheimMMO.UI.Pad.AdventurerPanel.Open();
                    else if (which == "slotpicker")
                        PadSlotPicker.Open("A:" + (string)args["ability"], (string)args["ability"]);
                    result = new { window = MmoWindowStack.Top?.Name };
                    return true;
                }

                case "pad_remap":
                    // write a preference straight through PadRemap and rebuild the bindings
                    PadRemap.Set((string)args["name"], (string)args["path"] ?? "");
                    // Rebuild runs after Set so the live bindings pick up the new preference
                    // before they are reported.
                    PadRemap.Rebuild();
                    // Current and default paths are both returned so a test can tell whether the
                    // remap differs from the default.
                    result = new { name = (string)args["name"],
                        path = PadRemap.Current((string)args["name"]),
                        @default = PadRemap.Default((string)args["name"]) };
                    return true;

                case "radial":
                {
                    var rm = Hud.instance?.m_radialMenu ?? throw new InvalidOperationException("no radial");
                    var fr = rm;
                    // The alias refers to the same menu, so CanOpen is set on it before Open is
                    // called.
                    fr.CanOpen = true;
                    string group = (string)args["group"];
                    // With no group the Hud config is the menu's first argument; with a group, the
                    // group's config goes first and the Hud config second, and an unknown group
                    // throws.
                    if (group == null) rm.Open(Hud.instance.m_config, null);
                    else rm.Open(PadRadial.GroupFor(group) ?? throw new ArgumentException($"no group {group}"),
                        Hud.instance.m_config);
                    result = new { open = Hud.InRadial() };
                    return true;
                }

                case "radial_pick":
                {
                    // fire the element's own Interact — what a click does, minus the mouse
                    string name = (string)args["name"];
                    // Only active elements are searched and the order is unsorted, so among
                    // same-named elements any one may be picked.
                    var el = UnityEngine.Object.FindObjectsByType<RadialMenuElement>(
                            FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                        .FirstOrDefault(e => e.Name == name)
                        ?? throw new ArgumentException($"no radial element '{name}'");
                    // An element with no Interact reports fired as false without calling anything.
                    bool ok = el.Interact != null && el.Interact();
                    result = new { picked = name, fired = ok, open = Hud.InRadial() };
                    return true;
                }

                case "radial_names":
                    result = new { open = Hud.InRadial(),
                        names = UnityEngine.Object.FindObjectsByType<RadialMenuElement>(
                            FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                            .Select(e => e.Name).ToArray() };
                    return true;

                case "radial_close":
                    // Does nothing when the Hud or its radial menu is absent; the open flag is
                    // read straight after queuing the close.
                    Hud.instance?.m_radialMenu?.QueuedClose();
                    result = new { open = Hud.InRadial() };
                    return true;

                case "pad_hud":
                    result = PadHud.Describe();
                    return true;

                case "nav_state":
                    result = MmoNav.Describe();
                    return true;

                case "nav_items":
                {
                    // the navigable items, in the order they will be visited
                    var items = MmoNav.CurrentItems;
                    // Caps the list at 200 entries; text is null for items without a Text child.
                    result = items.Take(200).Select(i => new {
                        name = i.name,
                        text = i.GetComponentInChildren<Text>()?.text
                    }).ToArray();
                    return true;
                }

                case "pad_layout":
                {
                    // Switch Valheim's live input layout and report how many of our
                    // bindings still resolve under it.
                    var l = (InputLayout)Enum.Parse(typeof(InputLayout), (string)args["layout"] ?? "Default");
                    ZInput.instance.ChangeInputLayout(l);
                    result = new { layout = ZInput.InputLayout.ToString(),
                                   surviving = MmoInput.Bindings.Count(b => ZInput.instance.GetButtonDef(b.Key) != null) };
                    return true;
                }
            }
            // False tells the caller this handler does not know the command.
            return false;
        }

        /// <summary>Terrain ZDOs held near a position.</summary>
        static int TerrainZdos(Vector3 at)
        {
            var list = new List<ZDO>();
            // Gathers the ZDOs in the sector of the zone containing the position into the list.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at),
                new SimulationDistance(1, 0, false), list, null);
            // Prefabs are compared by the stable hash of the name, matching how each ZDO stores
            // its prefab.
            var hash = "_TerrainCompiler".GetStableHashCode();
            return list.Count(z => z.GetPrefab() == hash);
        }
    }
}
