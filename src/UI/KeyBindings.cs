using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimMMO.UI;

/// Reads Valheim's key bindings the way its Settings menu shows them.
public static class VanillaKeys
{
    /// <summary>
    /// Reads Valheim's private m_buttons table, keyed by the control's internal name, such as
    /// "Hide".
    /// </summary>
    static readonly AccessTools.FieldRef<ZInput, Dictionary<string, ZInput.ButtonDef>> Buttons =
        AccessTools.FieldRefAccess<ZInput, Dictionary<string, ZInput.ButtonDef>>("m_buttons");

    /// <summary>
    /// Valheim's private KeyCodeToPath method, looked up by name. It is null if no such method
    /// exists, and every caller checks for that.
    /// </summary>
    static readonly MethodInfo KeyCodeToPath =
        AccessTools.Method(typeof(ZInput), "KeyCodeToPath");

    /// The name of the key as Valheim shows it, so ours match the game's own menu.
    /// Unknown names are split into words.
    static readonly Dictionary<string, string> Names = new()
    {
        ["ToggleWalk"] = "Walk",
        ["AutoRun"] = "Auto-run",
        ["AutoPickup"] = "Auto-pickup",
        ["Hide"] = "Sheathe weapon",
        ["GP"] = "Forsaken power",
        ["OpenRadial"] = "Radial menu",
        ["Inventory"] = "Inventory",
        ["Use"] = "Use / interact",
        ["Remove"] = "Remove (building)",
        ["AltDodge"] = "Dodge",
        ["AltPlace"] = "Alternative placement",
        ["Forward"] = "Move forward",
        ["Backward"] = "Move back",
        ["Left"] = "Move left",
        ["Right"] = "Move right",
        ["BuildMenu"] = "Build menu",
        ["Map"] = "Map",
        ["OpenEmote"] = "Emotes",
        ["SecondaryAttack"] = "Secondary attack",
        ["ChatUp"] = "Chat",
        ["Chat"] = "Chat",
        ["MapZoomIn"] = "Map zoom in",
        ["MapZoomOut"] = "Map zoom out",
    };

    /// The keys bound to a control, as the game displays them, or empty.
    public static string KeyText(string button)
    {
        // Before the game has created its input there is nothing to show, so the result is empty
        // rather than an error.
        if (ZInput.instance == null) return "";
        var buttons = Buttons(ZInput.instance);
        if (buttons == null || !buttons.TryGetValue(button, out var def) || def?.ButtonAction == null) return "";
        // The Input System may throw while formatting a binding, and a failure here shows as no
        // key.
        try { return def.ButtonAction.GetBindingDisplayString(InputBinding.DisplayStringOptions.DontIncludeInteractions, null); }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// The game's wording comes first. Other names get a space before each capital that follows a
    /// lower-case letter, so "CameraZoom" becomes "Camera Zoom". Null gives an empty label.
    /// </summary>
    public static string Label(string button) =>
        Names.TryGetValue(button, out var name) ? name : Regex.Replace(button ?? "", "(?<=[a-z])([A-Z])", " $1");

    /// <summary>
    /// When the answer can't be known (no input yet, unknown control), this reports true. It is
    /// also true as soon as any one binding sits on the mouse.
    /// </summary>
    public static bool OnMouse(string button)
    {
        if (ZInput.instance == null) return true;
        var buttons = Buttons(ZInput.instance);
        if (buttons is null || !buttons.TryGetValue(button, out var def) || def?.ButtonAction == null) return true;
        foreach (var binding in def.ButtonAction.bindings)
            if (binding.effectivePath != null &&
                binding.effectivePath.StartsWith("<Mouse>", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Lists which of our controls already use this key, for warning about clashes. Controls in
    /// Names appear as the game's wording and others as their raw name. "Chat" and "ChatUp" share a
    /// label and are listed once.
    /// </summary>
    public static List<string> Using(KeyCode key)
    {
        var list = new List<string>();
        if (key == KeyCode.None || ZInput.instance == null || KeyCodeToPath == null) return list;
        string path;
        try { path = KeyCodeToPath.Invoke(null, new object[] { key, false }) as string; }
        catch (Exception) { return list; }
        if (string.IsNullOrEmpty(path)) return list;
        var buttons = Buttons(ZInput.instance);
        if (buttons == null) return list;
        foreach (var def in buttons.Values)
        {
            // This applies the same rule as VanillaBindings.Rebindable, so a clash is reported
            // only for controls this mod can rebind.
            if (def == null || !def.Rebindable || def.Name.StartsWith("Joy") || def.ButtonAction == null) continue;
            foreach (var binding in def.ButtonAction.bindings)
            {
                if (!string.Equals(binding.effectivePath, path, StringComparison.OrdinalIgnoreCase)) continue;
                var name = Names.TryGetValue(def.Name, out var said) ? said : def.Name;
                if (!list.Contains(name)) list.Add(name);
                // A control is counted once even if several of its bindings match.
                break;
            }
        }
        return list;
    }
}

/// Controls we take off Valheim's own table.
///
/// A control lives in the running game's `m_buttons` and in the preferences under
/// `kbmBinding_<name>`. The player's settings say which key each one gets while
/// playing; the preferences keep the player's own key.
[HarmonyPatch]
public static class VanillaBindings
{
    /// <summary>
    /// This is the config section holding the players' saved choices, so renaming it orphans their
    /// settings. "vanilla" and "none" are matched case-insensitively.
    /// </summary>
    public const string Section = "ValheimKeys";
    public const string Vanilla = "vanilla";
    public const string None = "none";

    /// What this mod ships with for a control; anything else keeps Valheim's key.
    static readonly Dictionary<string, string> ModDefaults = new()
    {
        ["Hide"] = None,
    };

    static readonly AccessTools.FieldRef<ZInput, Dictionary<string, ZInput.ButtonDef>> Buttons =
        AccessTools.FieldRefAccess<ZInput, Dictionary<string, ZInput.ButtonDef>>("m_buttons");

    static readonly MethodInfo KeyCodeToPath =
        AccessTools.Method(typeof(ZInput), "KeyCodeToPath");

    /// <summary>
    /// Entries caches one config entry per control, so each is bound once. Theirs holds the
    /// player's own path per control, taken before any rebinding, with "" meaning unbound.
    /// </summary>
    static readonly Dictionary<string, ConfigEntry<string>> Entries = new();
    static readonly Dictionary<string, string> Theirs = new();
    static ConfigFile _config;
    /// <summary>
    /// This is the ZInput instance last applied to. A different instance means the game reloaded
    /// its bindings, and they must be remembered and applied again.
    /// </summary>
    static ZInput _appliedTo;

    public static void Bind(ConfigFile config) { _config = config; }

    public static string ModDefault(string name) =>
        ModDefaults.TryGetValue(name, out var key) ? key : Vanilla;

    /// The controls we may write: Valheim's rebindable ones, gamepad excluded.
    static IEnumerable<ZInput.ButtonDef> Rebindable()
    {
        var buttons = ZInput.instance != null ? Buttons(ZInput.instance) : null;
        if (buttons == null) yield break;
        foreach (var def in buttons.Values)
            if (def != null && def.Rebindable && def.ButtonAction != null && !def.Name.StartsWith("Joy"))
                yield return def;
    }

    /// Every control we take, ordered by the name Valheim shows for it.
    public static List<string> Names() =>
        Rebindable().Select(d => d.Name).OrderBy(VanillaKeys.Label).ToList();

    /// <summary>
    /// Bind must have been called first, because _config is used unchecked here.
    /// </summary>
    static ConfigEntry<string> Entry(string name)
    {
        if (Entries.TryGetValue(name, out var entry)) return entry;
        entry = _config.Bind(Section, name, ModDefault(name),
            $"Valheim's {VanillaKeys.Label(name)} key while playing ValheimMMO: {Vanilla} (your key in Valheim's own settings), {None}, or an input path such as <Keyboard>/r. Vanilla Valheim keeps its own key.");
        Entries[name] = entry;
        return entry;
    }

    /// What the player's settings say for this control, or null to leave it be.
    static string Want(string name)
    {
        // Empty or "vanilla" gives the player's own key, or null before it is known. "none" gives
        // "" (unbound). An unusable path such as "<Keyboard>/" also falls back to the player's own
        // key, so a typo never unbinds the control.
        var key = (Entry(name).Value ?? "").Trim();
        if (key.Length == 0 || key.Equals(Vanilla, StringComparison.OrdinalIgnoreCase))
            return Theirs.TryGetValue(name, out var theirs) ? theirs : null;
        if (key.Equals(None, StringComparison.OrdinalIgnoreCase)) return "";
        return Usable(key) ? key : (Theirs.TryGetValue(name, out var kept) ? kept : null);
    }

    /// After the game loads its own bindings.
    [HarmonyPatch(typeof(ZInput), "Load"), HarmonyPostfix]
    static void ZInput_Load() { Remember(); Apply(); }

    public static void Tick()
    {
        // This runs every frame but does work only when no instance has been applied yet or a new
        // one has appeared.
        if (ReferenceEquals(_appliedTo, ZInput.instance) || ZInput.instance == null || _config == null)
            return;
        // Remember must precede Apply. Otherwise Theirs would capture this mod's keys and later
        // save them as the player's own.
        Remember();
        Apply();
    }

    /// What each control is bound to before we touch it.
    static void Remember()
    {
        // Clearing first drops controls that no longer exist in the new table.
        Theirs.Clear();
        foreach (var def in Rebindable())
            Theirs[def.Name] = def.GetActionPath(true) ?? "";
    }

    public static void Apply()
    {
        if (_config == null || ZInput.instance == null) return;
        // The Save hooks act only for the instance marked here.
        _appliedTo = ZInput.instance;
        foreach (var def in Rebindable().ToList())
        {
            var want = Want(def.Name);
            // A null wish leaves the control alone, and an unchanged path is not rebound.
            if (want == null || (def.GetActionPath(true) ?? "") == want) continue;
            def.Rebind(want);
            var now = def.GetActionPath(true) ?? "";
            // The game refused or altered the key. This is only logged and never retried.
            if (now != want)
                // A key the game will not take is logged so it can be traced.
                Plugin.Log.LogWarning($"Valheim key {def.Name}: wanted '{want}', Valheim has '{now}' after rebinding (ticket #141)");
        }
    }

    /// Record anything the player changed in Valheim's own menu, before the file
    /// is written.
    [HarmonyPatch(typeof(ZInput), "Save"), HarmonyPrefix]
    static void ZInput_Save_Pre()
    {
        // Theirs is trusted only for the instance it was taken from.
        if (_appliedTo == null || !ReferenceEquals(_appliedTo, ZInput.instance)) return;
        foreach (var def in Rebindable())
        {
            var now = def.GetActionPath(true) ?? "";
            var want = Want(def.Name);
            // A key that differs from the setting was changed in Valheim's own menu. It becomes
            // the setting: the player's own key is stored as "vanilla", an empty key as "none",
            // and anything else as the path. Theirs itself is left unchanged.
            if (want == null || now == want) continue;
            Entry(def.Name).Value =
                Theirs.TryGetValue(def.Name, out var theirs) && now == theirs
                    ? Vanilla
                    : now.Length == 0 ? None : now;
        }
    }

    /// Write the player's own keys back to the preferences, so Valheim keeps its
    /// own key outside this mod.
    [HarmonyPatch(typeof(ZInput), "Save"), HarmonyPostfix]
    static void ZInput_Save_Post()
    {
        // This runs after Save has written this mod's keys, and overwrites them in the preferences
        // with the player's own.
        if (_appliedTo == null || !ReferenceEquals(_appliedTo, ZInput.instance)) return;
        foreach (var kv in Theirs)
            PlatformPrefs.SetString("kbmBinding_" + kv.Key, kv.Value);
    }

    public static string PathOf(KeyCode key)
    {
        // The result is null when the key has no path or only a device-level path.
        try { return KeyCodeToPath?.Invoke(null, new object[] { key, false }) as string is { Length: > 0 } path && Usable(path) ? path : null; }
        catch (Exception) { return null; }
    }

    public static bool Usable(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var key = path.Trim().ToLowerInvariant();
        // Trimmed and case-insensitive. "<Keyboard>/r" is usable, while "<Keyboard>/",
        // "<Keyboard>/none" and a bare "<Mouse>" are not.
        return !key.EndsWith("/none") && !key.EndsWith("/") && key != "<keyboard>" && key != "<mouse>";
    }

    /// The key as Valheim shows it, in its own words so ours read as part of the
    /// same screen, e.g. `R` rather than `<Keyboard>/r`.
    public static string Shown(string name)
    {
        var path = Rebindable().FirstOrDefault(x => x.Name == name)?.GetActionPath(true);
        if (string.IsNullOrEmpty(path)) return None;
        string text;
        try
        {
            text = InputControlPath.ToHumanReadableString(path,
                InputControlPath.HumanReadableStringOptions.OmitDevice, null);
        }
        catch (Exception) { return path; }
        // Short names are upper-cased, so "r" becomes "R", and longer ones such as "Space" stay as
        // they are. Failing or empty text falls back to the raw path.
        return string.IsNullOrEmpty(text) ? path : text.Length <= 2 ? text.ToUpperInvariant() : text;
    }

    /// <summary>
    /// Differences in case only, such as "VANILLA", don't count as a change.
    /// </summary>
    public static bool Changed(string name) =>
        !string.Equals(Entry(name).Value, ModDefault(name), StringComparison.OrdinalIgnoreCase);

    /// Set the key a control gets while playing; an empty path unbinds it.
    public static void Set(string name, string path)
    {
        // A path equal to the player's own key is stored as "vanilla". It then follows that key if
        // the player changes it later in Valheim's menu.
        Entry(name).Value = string.IsNullOrEmpty(path)
            ? None
            : Theirs.TryGetValue(name, out var theirs) && theirs == path ? Vanilla : path;
        Apply();
    }

    /// Return every key we hold to what this mod ships with.
    public static void ResetAll()
    {
        // Only controls present in the running game are reset.
        foreach (var def in Rebindable())
            Entry(def.Name).Value = ModDefault(def.Name);
        Apply();
    }

    /// Each control's name, setting, current key, the player's own key and the
    /// saved preference, for the settings screen.
    public static object State() =>
        Rebindable().Select(d => new { name = d.Name, ours = Entry(d.Name).Value, actual = d.GetActionPath(true),
            vanilla = Theirs.TryGetValue(d.Name, out var theirs) ? theirs : null,
            prefs = PlatformPrefs.HasKey("kbmBinding_" + d.Name) ? PlatformPrefs.GetString("kbmBinding_" + d.Name, "") : null })
        .ToArray();
}
