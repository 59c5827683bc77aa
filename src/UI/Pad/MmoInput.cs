using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace ValheimMMO.UI.Pad;

/// Mod-owned gamepad buttons, named Mmo<key> and registered on ZInput whenever its gamepad layout
/// is rebuilt (MmoInputPatches). Their paths are config entries under GamepadKeys.
public static class MmoInput {
    public const string Prefix = "Mmo";
    sealed class PadKey {
        public readonly string Name, Default, Help;
        public PadKey(string name, string def, string help) { Name = name; Default = def; Help = help; }
    }
    /// Every pad button this mod owns, in the options menu's row order.
    static readonly PadKey[] Defaults = BuildDefaults();

    const string LB = "<Gamepad>/leftShoulder"; /// The layer key's path.

    static PadKey[] BuildDefaults() {
        var list = new List<PadKey> {
            new("Layer", "<Gamepad>/leftShoulder", "Hold for the action-bar layer (bar 1). A tap still runs."),
            new("TargetNextEnemy", "<Gamepad>/dpad/right", "Next enemy"),
            new("TargetFriendly", "<Gamepad>/dpad/left", "Next friendly or party member"),
            new("TargetSelf", "<Gamepad>/dpad/up", "Target yourself (again: clear the target)"),
            new("Revive", "<Gamepad>/buttonNorth", "Revive at your body (only while a spirit)"),
            new("LootFocus", "<Gamepad>/leftTrigger+<Gamepad>/buttonWest", "Focus the loot window"),
            new("WeaponSwap", "<Gamepad>/buttonWest", "Swap weapon sets (hold: sheathe). X in the world; Valheim's Sit moves to an R3 tap"),
            new("QuickStack", "<Gamepad>/rightStickPress", "Quick stack into the open chest (bags open)"),
            new("SlotLock", "<Gamepad>/rightTrigger+<Gamepad>/buttonWest", "Lock or unlock the bag slot (bags open)"),
            new("MapPing", "<Gamepad>/buttonNorth", "Ping the map at the crosshair (big map open)"),
            new("PlaceLock", "<Gamepad>/leftShoulder+<Gamepad>/buttonNorth", "Lock the piece for nudging (placing)")
        };
        string[] defs = { "<Gamepad>/leftShoulder+<Gamepad>/dpad/left", "<Gamepad>/leftShoulder+<Gamepad>/dpad/up",
            "<Gamepad>/leftShoulder+<Gamepad>/dpad/right", "<Gamepad>/leftShoulder+<Gamepad>/dpad/down",
            "<Gamepad>/leftShoulder+<Gamepad>/buttonWest", "<Gamepad>/leftShoulder+<Gamepad>/buttonNorth",
            "<Gamepad>/leftShoulder+<Gamepad>/buttonEast", "<Gamepad>/leftShoulder+<Gamepad>/buttonSouth",
            "<Gamepad>/leftShoulder+<Gamepad>/rightShoulder", "<Gamepad>/leftShoulder+<Gamepad>/rightTrigger" };
        // The ten defaults pair in order: Bar1Slot1 is LB+dpad/left, and Bar1Slot10 is
        // LB+rightTrigger.
        for (int i = 0; i < 10; i++) list.Add(new PadKey("Bar1Slot" + (i + 1), defs[i], "Action bar 1, slot " + (i + 1)));
        // Empty defaults mean these slots are skipped by Register until bound.
        for (int bar = 2; bar <= 4; bar++)
            for (int i = 0; i < 10; i++) list.Add(new PadKey("Bar" + bar + "Slot" + (i + 1), "", "Action bar " + bar + ", slot " + (i + 1) + " (no default: bind it if you use this bar)"));
        return list.ToArray();
    }

    static readonly Dictionary<string, BepInEx.Configuration.ConfigEntry<string>> Entries = new();

    public static void Bind(BepInEx.Configuration.ConfigFile cfg) {
        foreach (var k in Defaults)
            Entries[k.Name] = cfg.Bind("GamepadKeys", k.Name, k.Default, k.Help + ". An input path like <Gamepad>/buttonNorth, a chord <Gamepad>/leftShoulder+<Gamepad>/buttonWest, or empty for none.");
        /// A config still at the old LS+R3 weapon swap moves to the current default.
        if (Entries.TryGetValue("WeaponSwap", out var ws) && ws.Value == "<Gamepad>/leftShoulder+<Gamepad>/rightStickPress") ws.Value = (string)ws.DefaultValue;
    }
    /// name, label, group for the options page.
    public static IEnumerable<string[]> Rows =>
        Defaults.Select(k => new[] { k.Name, Label(k.Name), k.Name.StartsWith("Bar") ? (k.Name.StartsWith("Bar1") ? "Action bar 1" : "Action bars 2-4") : "ValheimMMO" });
    static readonly Dictionary<string, string> Labels = new() {
        { "Layer", "Cast layer (hold, bar 1)" }, { "TargetNextEnemy", "Next enemy" }, { "TargetFriendly", "Next friendly" },
        { "TargetSelf", "Target yourself" }, { "Revive", "Revive (as a spirit)" }, { "LootFocus", "Loot window" },
        { "WeaponSwap", "Swap weapon sets (hold: sheathe)" }, { "QuickStack", "Quick stack (chest open)" }, { "SlotLock", "Lock a bag slot (bags open)" },
        { "MapPing", "Ping the map" }, { "PlaceLock", "Lock a piece (building)" }
    };
    static string Label(string name) {
        if (Labels.TryGetValue(name, out var l)) return l;
        // "Bar3Slot7" gives "Slot 7 (bar 3)" and "Bar1Slot10" gives "Slot 10". name[3] reads a
        // single-digit bar number.
        if (name.StartsWith("Bar") && name.Contains("Slot")) return "Slot " + name.Substring(name.IndexOf("Slot") + 4) + (name.StartsWith("Bar1") ? "" : " (bar " + name[3] + ")");
        return name;
    }
    /// <summary>
    /// Trimmed; an unknown name gives "".
    /// </summary>
    public static string PathOf(string name) =>
        Entries.TryGetValue(name, out var e) ? (e.Value ?? "").Trim() : "";

    public static string DefaultOf(string name) =>
        Entries.TryGetValue(name, out var e) ? (string)e.DefaultValue : "";

    public static void SetPath(string name, string path) {
        // Null is stored as "". Unknown names are ignored.
        if (Entries.TryGetValue(name, out var e)) e.Value = path ?? "";
    }

    /// "Mmo<name>" and its current path for every configured button.
    public static IEnumerable<KeyValuePair<string, string>> Bindings =>
        Entries.Select(e => new KeyValuePair<string, string>(Prefix + e.Key, e.Value.Value ?? ""));

    /// Can this build be patched at all (AddButton and UpdateGamepadInputLayout exist)?
    internal static bool CanRegister => AddButtonMethod != null && AccessTools.Method(typeof(ZInput), "UpdateGamepadInputLayout") != null;

    static readonly MethodInfo AddButtonMethod = AccessTools.Method(typeof(ZInput), "AddButton",
        new[] { typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(float), typeof(float) });
    static readonly AccessTools.FieldRef<ZInput, Dictionary<string, ZInput.ButtonDef>> Buttons =
        AccessTools.FieldRefAccess<ZInput, Dictionary<string, ZInput.ButtonDef>>("m_buttons");

    /// A chorded button's modifier path, by full button name; ModifierOk gates Down/Held on it.
    static readonly Dictionary<string, string> Modifier = new();

    internal static void Register(ZInput zi) {
        // Before Bind, Entries is empty and nothing registers.
        if (zi == null || AddButtonMethod == null || Entries.Count == 0) return;
        // Modifiers are rebuilt from scratch on every layout rebuild, so removed chords do not
        // linger.
        Modifier.Clear();
        var buttons = Buttons(zi);
        RebuildShadows(buttons);
        foreach (var kv in Entries) {
            string full = Prefix + kv.Key;
            string path = (kv.Value.Value ?? "").Trim();
            // An existing name is skipped before its modifier is recorded.
            if (path.Length == 0 || buttons.ContainsKey(full)) continue; /// Empty, or a button of that name already exists.

            /// Outside the default layout, a shipped default chorded on LB stays unregistered; a rebind still registers.
            if (ZInput.InputLayout != InputLayout.Default && path == (string)kv.Value.DefaultValue && path.Contains(LB)) continue;

            string modPath = null, mainPath = path;
            int plus = path.LastIndexOf('+');
            // Everything before the last '+' is the modifier.
            // "<Gamepad>/leftShoulder+<Gamepad>/buttonWest" gives modifier leftShoulder and main
            // buttonWest. A leading '+' (plus == 0) is not a chord, so the whole string stays the
            // main path.
            if (plus > 0) { modPath = path.Substring(0, plus).Trim(); mainPath = path.Substring(plus + 1).Trim(); }
            if (modPath != null) Modifier[full] = modPath;

            // Non-gamepad paths are not registered.
            if (mainPath.StartsWith("<Gamepad>")) {
                try {
                    // ZInput is given only the main path, so the native button fires on the body
                    // press alone. Down and Held add the modifier check through ModifierOk.
                    AddButtonMethod!.Invoke(zi, new object[] { full, mainPath, false, false, false, 0f, 0f });
                    /// When ZInput swaps the triggers, the new button's triggers are swapped too.
                    if (ZInput.SwapTriggers && buttons.TryGetValue(full, out var def)) {
                        def.ButtonAction.ApplyBindingOverride("<Gamepad>/leftTrigger", null, "<Gamepad>/rightTrigger");
                        def.ButtonAction.ApplyBindingOverride("<Gamepad>/rightTrigger", null, "<Gamepad>/leftTrigger");
                    }
                } catch (Exception ex) {
                    Plugin.Log.LogWarning("Controller: could not add " + full + " (" + path + "): " + (ex.InnerException?.Message ?? ex.Message));
                }
            }
        }
    }

    public static bool Down(string name) => ModifierOk(name) && ZInput.GetButtonDown(Full(name));
    public static bool Held(string name) => ModifierOk(name) && ZInput.GetButton(Full(name));
    /// <summary>
    /// Up has no modifier or PadConfig.Active gate, so a release is reported even after the
    /// modifier was let go.
    /// </summary>
    public static bool Up(string name) => ZInput.GetButtonUp(Full(name));

    static string Full(string name) => name.StartsWith(Prefix) ? name : Prefix + name;

    /// <summary>
    /// False whenever PadConfig.Active is false, so Down and Held never fire then.
    /// </summary>
    static bool ModifierOk(string name) =>
        PadConfig.Active && (!Modifier.TryGetValue(Full(name), out var mod) || PathHeld(mod));

    /// A modifier's held state by path: the ZInput button of its generic name when one exists,
    /// else the raw pad control.
    static bool PathHeld(string path) {
        string generic = PadRemap.GenericOf(path);
        var def = generic == null ? null : ZInput.instance?.GetButtonDef(generic);
        // A modifier with a generic ZInput button follows that button's held state; otherwise the
        // raw control is read. A path that finds no button control reads as not held.
        if (def != null) return def.Held;
        return UnityEngine.InputSystem.InputSystem.FindControl(path) is UnityEngine.InputSystem.Controls.ButtonControl bc && bc.isPressed;
    }
    public static string Glyph(string name) => ZInput.instance != null ? ZInput.instance.GetBoundKeyString(Full(name), true) : "";

    /// The ZInput buttons consumed this frame, and the frame the set belongs to.
    static readonly HashSet<string> ConsumedNames = new();
    /// <summary>
    /// -1 means nothing has been consumed yet.
    /// </summary>
    static int _consumedFrame = -1;

    /// Resets, for this frame, every stock gamepad button that shares a binding path with the
    /// named button, and records their names.
    public static void Consume(string buttonName) {
        var zi = ZInput.instance;
        if (zi == null) return;
        var buttons = Buttons(zi);
        if (!buttons.TryGetValue(buttonName, out var chosen)) return;
        // These are the registered button's own paths. For a chord that is only the body button:
        // LootFocus registers buttonWest, so consuming it resets the stock buttons on buttonWest.
        var paths = new HashSet<string>(chosen.ButtonAction.bindings.Select(b => b.effectivePath).Where(p => !string.IsNullOrEmpty(p)));
        // The set is cleared lazily, on the first Consume of a new frame. Shadowed and
        // ConsumedThisFrame also check _consumedFrame, so names left from an earlier frame never
        // count.
        if (_consumedFrame != UnityEngine.Time.frameCount) { ConsumedNames.Clear(); _consumedFrame = UnityEngine.Time.frameCount; }
        foreach (var b in buttons.Values.ToList()) {
            // Only buttons with Source 180 are reset, the same filter RebuildShadows uses. A stock
            // button is consumed when any of its bindings shares a path with the chosen button.
            if (b.Source != ZInput.InputSource.Gamepad || !b.ButtonAction.bindings.Any(x => paths.Contains(x.effectivePath))) continue;
            ZInput.ResetButtonStatus(b.Name);
            ConsumedNames.Add(b.Name);
        }
    }

    /// Is this ZInput button consumed or shadowed by the pad context this frame?
    internal static bool Shadowed(string name) {
        // The consumed check applies to any name; the context shadow sets apply only to Joy names.
        if (_consumedFrame == UnityEngine.Time.frameCount && ConsumedNames.Contains(name)) return true;
        if (!name.StartsWith("Joy")) return false;
        Context();
        if (_layerArmed && LayerShadow.Contains(name)) return true;
        if (_worldPad && HotbarShadow.Contains(name)) return true;
        if (_spiritPad && SpiritShadow.Contains(name)) return true;
        if (_mapPad && MapShadow.Contains(name)) return true;
        if (_lockArmed && LockShadow.Contains(name)) return true;
        return false;
    }

    public static bool LayerHeld { get { Context(); return _layerArmed; } }
    public static bool InWorld { get { Context(); return _worldPad; } }

    /// Stock buttons shadowed while the layer is held: those on the layer's paths, plus JoyRun
    /// while toggle-run is on.
    static readonly HashSet<string> LayerShadow = new();
    static readonly HashSet<string> HotbarShadow = new() { "JoyHotbarLeft", "JoyHotbarRight", "JoyHotbarUse", "JoySit", "JoyHide" };
    static readonly HashSet<string> SpiritShadow = new() { "JoyInventory", "JoyButtonY" };
    static readonly HashSet<string> MapShadow = new();
    static readonly HashSet<string> LockShadow = new();

    /// The pad paths the layer takes over, compared as binding paths.
    static readonly string[] LayerPaths = { "<Gamepad>/buttonSouth", "<Gamepad>/buttonEast", "<Gamepad>/buttonWest", "<Gamepad>/buttonNorth",
        "<Gamepad>/dpad/up", "<Gamepad>/dpad/down", "<Gamepad>/dpad/left", "<Gamepad>/dpad/right",
        "<Gamepad>/rightShoulder", "<Gamepad>/rightTrigger", "<Gamepad>/rightStickPress" };

    static void RebuildShadows(Dictionary<string, ZInput.ButtonDef> buttons) {
        LayerShadow.Clear();
        var layerPaths = new HashSet<string>(LayerPaths);
        foreach (var b in buttons.Values) {
            if (!b.Name.StartsWith("Joy") || b.Source != ZInput.InputSource.Gamepad) continue; /// Stock gamepad buttons only.
            if (b.ButtonAction.bindings.Any(bind => layerPaths.Contains(bind.effectivePath))) LayerShadow.Add(b.Name);
        }
        /// The slot lock's chord: stock buttons on its body button are shadowed while its modifier is held.
        LockShadow.Clear();
        string lockPath = PathOf("SlotLock");
        // Without a '+' (or with a leading one), LockShadow stays empty.
        int lockPlus = lockPath.IndexOf('+');
        if (lockPlus > 0) {
            string button = lockPath.Substring(lockPlus + 1);
            foreach (var b in buttons.Values) {
                if (!b.Name.StartsWith("Joy") || b.Source != ZInput.InputSource.Gamepad) continue;
                if (b.ButtonAction.bindings.Any(bind => bind.effectivePath == button)) LockShadow.Add(b.Name);
            }
        }
        /// The map's ping button, when it is a single button.
        MapShadow.Clear();
        string ping = PathOf("MapPing");
        // A chorded ping leaves MapShadow empty.
        if (ping.Length > 0 && !ping.Contains("+"))
            foreach (var b in buttons.Values) {
                if (!b.Name.StartsWith("Joy") || b.Source != ZInput.InputSource.Gamepad) continue;
                if (b.ButtonAction.bindings.Any(bind => bind.effectivePath == ping)) MapShadow.Add(b.Name);
            }
    }

    /// Per-frame pad context, computed once per frame.
    static int _ctxFrame = -1;
    static int _runTapRelease = -1; /// Frame at which the run tap is released.
    static bool _worldPad, _layerArmed, _spiritPad, _mapPad, _bagsPad, _lockArmed, _layerUsed, _layerWasHeld, _runShadowed;
    static ZInput.ButtonDef _runTap; // JoyRun, the button pressed for a layer tap

    static void Context() {
        // All flags are computed once per frame, so Shadowed, LayerHeld, InWorld and Tick see the
        // same values within a frame.
        if (_ctxFrame == UnityEngine.Time.frameCount) return;
        _ctxFrame = UnityEngine.Time.frameCount;
        var p = Player.m_localPlayer;
        /// In the world: alive, and no menu, bags, map, text input, console, store, radial, placement or mod window open.
        _worldPad = PadConfig.InUse && p && !p.IsDead() && !Menu.IsVisible() && !InventoryGui.IsVisible()
            && !Minimap.IsOpen() && !TextInput.IsVisible() && !Console.IsVisible() && !StoreGui.IsVisible()
            && !Hud.InRadial() && !p.InPlaceMode() && MmoWindowStack.Top == null;
        var layerButton = ZInput.instance?.GetButtonDef("MmoLayer");
        // The layer only arms in the world; holding its button in a menu arms nothing.
        _layerArmed = _worldPad && layerButton is { Held: true };
        /// With the layer held and toggle-run on, JoyRun is shadowed too.
        _runShadowed = _layerArmed && ZInput.ToggleRun;
        // LayerShadow's JoyRun entry is added or removed every frame. RebuildShadows clears the
        // set, and this re-adds JoyRun when needed.
        if (_runShadowed) LayerShadow.Add("JoyRun"); else LayerShadow.Remove("JoyRun");
        // Unlike _worldPad, this does not require the player to be alive.
        _spiritPad = PadConfig.InUse && p && ValheimMMO.World.DeathSystem.IsSpirit(p) && !InventoryGui.IsVisible() && MmoWindowStack.Top == null;
        _mapPad = PadConfig.InUse && p && Minimap.instance && Minimap.instance.m_mode == Minimap.MapMode.Large && !TextInput.IsVisible();
        /// Bags open, with no mod window on top other than a docked one.
        _bagsPad = PadConfig.InUse && p && InventoryGui.IsVisible() && !TextInput.IsVisible()
            && (MmoWindowStack.Top == null || MmoWindowStack.Top.Docked);
        string lp = PathOf("SlotLock");
        int ls = lp.IndexOf('+');
        // The slot lock arms only with bags open and its chord's modifier held. A binding with no
        // '+' never arms it.
        _lockArmed = _bagsPad && ls > 0 && PathHeld(lp.Substring(0, ls));
    }

    /// Per-frame pad buttons. Releases the run tap first.
    public static void Tick() {
        // This runs before the Active check, so a pending run tap is released even if the pad goes
        // inactive.
        if (_runTap != null && UnityEngine.Time.frameCount >= _runTapRelease) { _runTap.Release(); _runTap = null; }
        if (!PadConfig.Active || ZInput.instance == null) return;
        Context();
        var p = Player.m_localPlayer;
        bool layer = _layerArmed;
        // _layerUsed resets only on the frame the hold starts, so one successful slot anywhere in
        // the hold suppresses the run tap.
        if (layer && !_layerWasHeld) _layerUsed = false;
        // PadActivate takes a zero-based slot: Bar1Slot1 is 0 and Bar1Slot10 is 9. Only bar 1 is
        // polled here.
        if (layer) for (int i = 1; i <= 10; i++) if (Down("Bar1Slot" + i) && WowHud.ActionBar.PadActivate(i - 1)) _layerUsed = true;
        // On release, a hold that activated no slot counts as a tap and is passed on as a JoyRun
        // press. This needs toggle-run to be on and the player still in the world.
        if (!layer && _layerWasHeld && !_layerUsed && ZInput.ToggleRun && _worldPad) TapRun();
        _layerWasHeld = layer;

        // Targeting waits while the layer is held, because bar 1's defaults are LB plus the same
        // d-pad directions. The else-if allows at most one targeting action per frame.
        if (_worldPad && !layer && p && ValheimMMO.Classes.AbilityRunner.CanTakeInput()) {
            if (Down("TargetNextEnemy")) Say(p, WowHud.TargetTracker.CycleEnemy());
            else if (Down("TargetFriendly")) Say(p, WowHud.TargetTracker.CycleFriendly());
            else if (Down("TargetSelf")) { if (WowHud.TargetTracker.Selected == p) WowHud.TargetTracker.Clear(); else Say(p, WowHud.TargetTracker.TargetSelf()); }
        }
        /// Valheim's Sit moves to a quick R3 tap: released within 0.33s of the press.
        if (_worldPad && !layer && p && !Hud.InRadial() && ZInput.GetButtonUp("JoyRStick") && ZInput.GetButtonLastPressedTimer("JoyRStick") < 0.33f) ToggleSit(p);
        /// Spirit: the revive button revives at the body.
        if (_spiritPad && p && Down("Revive") && ValheimMMO.Classes.AbilityRunner.CanTakeInput())
            p.Message(MessageHud.MessageType.Center, ValheimMMO.World.DeathSystem.TryRevive(p));

        /// Map: the ping button pings the spot at the screen's centre.
        if (_mapPad && !ValheimMMO.Map.MapPinUi.Captures && Down("MapPing")
            && ValheimMMO.Map.MapBig.ScreenWorld(Minimap.instance, new UnityEngine.Vector2(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f), out var at, out _)) {
            PadPings++;
            ValheimMMO.Map.MapWaypoint.SendPing(at, false);
            ValheimMMO.Map.MapFilter.Changed();
        }
        /// Bags: quick stack into the open chest, or lock the selected slot.
        if (_bagsPad && p) {
            // QuickStack wins when both fire on the same frame.
            if (Down("QuickStack")) { PadQuickStacks++; ValheimMMO.InventoryExt.QuickStack.Start(out _); }
            else if (Down("SlotLock")) LockSelected(p);
        }

    }

    static readonly MethodInfo GridSelected = AccessTools.Method(typeof(InventoryGrid), "GetGamepadSelectedItem");
    static readonly FieldInfo GridGroup = AccessTools.Field(typeof(InventoryGrid), "m_uiGroup");

    static void LockSelected(Player p) {
        var grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
        if (grid == null || GridSelected == null || !ValheimMMO.QuickWins.SlotLocks.Enabled) return;
        /// Only while the player grid's group is the active one.
        if (GridGroup?.GetValue(grid) is UIGroupHandler g && !g.IsActive) return;
        // Only an item actually in the player's inventory is toggled.
        if (GridSelected.Invoke(grid, null) is ItemDrop.ItemData it && p.GetInventory().ContainsItem(it)) {
            bool now = ValheimMMO.QuickWins.SlotLocks.Toggle(it);
            LastLock = it.m_shared.m_name + (now ? ":locked" : ":unlocked");
            Toast.Show(Localization.instance.Localize(it.m_shared.m_name) + (now ? " locked." : " unlocked."));
        }
    }
    public static string LastLock { get; private set; } = "";

    static void Say(Player p, string error) { if (error != null) p.Message(MessageHud.MessageType.TopLeft, error); }

    public static int SitTaps { get; private set; }
    public static int PadPings { get; private set; }
    public static int PadQuickStacks { get; private set; }
    public static object Contexts() { Context(); return (_worldPad, _mapPad, _bagsPad, _lockArmed, PadPings, PadQuickStacks, LastLock); }
    /// Whether the last sit tap was refused by StartEmote.
    public static bool SitRefused { get; private set; }
    static readonly System.Reflection.MethodInfo StopEmote = AccessTools.Method(typeof(Player), "StopEmote");

    /// Stand up instead when already sitting.
    static void ToggleSit(Player p) {
        SitTaps++;
        // Sitting in an emote stands the player up; anything else tries to start the sit emote.
        if (p.InEmote() && p.IsSitting()) { StopEmote?.Invoke(p, null); SitRefused = false; }
        else SitRefused = !p.StartEmote("sit", false);
    }

    /// The weapon swap button, in the world only, with the layer and Alt both up.
    public static bool WeaponSwapDown() => InWorld && !LayerHeld && !AltHeld() && Down("WeaponSwap");
    /// <summary>
    /// Unlike WeaponSwapDown, this does not require the world context.
    /// </summary>
    public static bool WeaponSwapHeld() => PadConfig.InUse && Held("WeaponSwap");

    /// The pad's Alt button (JoyAltKeys) is held.
    static bool AltHeld() => ZInput.instance != null && (ZInput.instance.GetButtonDef("JoyAltKeys")?.Held ?? false);

    /// A layer hold that ran nothing taps JoyRun; Tick releases it two frames later.
    static void TapRun() {
        // If there is no JoyRun, there is no tap.
        var b = ZInput.instance.GetButtonDef("JoyRun"); if (b == null) return;
        b.Press();
        _runTap = b;
        // A tap made on frame 100 is released by the first Tick on frame 102 or later.
        _runTapRelease = UnityEngine.Time.frameCount + 2;
    }

    /// <summary>
    /// Empty unless Consume ran this frame.
    /// </summary>
    public static string[] ConsumedThisFrame =>
        _consumedFrame != UnityEngine.Time.frameCount ? new string[0] : ConsumedNames.ToArray();
}

/// Registers the mod's pad buttons whenever ZInput rebuilds its gamepad layout.
[HarmonyLib.HarmonyPatch]
internal static class MmoInputPatches {
    static System.Reflection.MethodBase TargetMethod() => HarmonyLib.AccessTools.Method(typeof(ZInput), "UpdateGamepadInputLayout");
    /// <summary>
    /// Returning false leaves UpdateGamepadInputLayout unpatched, so no Mmo buttons register.
    /// </summary>
    static bool Prepare() {
        bool ok = ValheimMMO.UI.Pad.MmoInput.CanRegister;
        if (!ok) Plugin.Log.LogWarning("Controller: ZInput has changed (no UpdateGamepadInputLayout/AddButton); the mod's pad buttons are off");
        return ok;
    }
    /// <summary>
    /// Register runs after PadRemap.Apply, so the shadow sets are built from the binding paths as
    /// they stand after it.
    /// </summary>
    static void Postfix(ZInput __instance) { ValheimMMO.UI.Pad.PadRemap.Apply(__instance); ValheimMMO.UI.Pad.MmoInput.Register(__instance); }
}
