using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using ValheimMMO.Automation;
using ValheimMMO.Pets;

namespace ValheimMMO.Core;

/// <summary>
/// Keeps spoilers out of the BepInEx log on a player's client: the names of dungeons, raids,
/// puzzles, named and legendary items, world events and special pets become codes, and world
/// positions become (…). While the TestBridge runs nothing is masked. Warnings and errors
/// always get through, and lines of other log sources are not touched. The dedicated host never
/// blanks anything.
/// </summary>
public static class LogMask
{
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<bool> Verbose;

    /// <summary>Set once the patch is installed, which happens on clients only (not on a headless host).</summary>
    private static bool _client;

    private static readonly object Gate = new object();
    private static Dictionary<string, string> _codeToName;
    private static Dictionary<string, string> _nameToCode;
    private static Regex _names;
    private static bool _building;

    // Coordinates in all the shapes the mods write them in.
    private static readonly Regex Tuple = new Regex(
        @"\(\s*-?\d+(?:\.\d+)?\s*,\s*-?\d+(?:\.\d+)?(?:\s*,\s*-?\d+(?:\.\d+)?)?\s*\)", RegexOptions.Compiled);
    private static readonly Regex AtXz = new Regex(
        @"\b(at|near|from|to|around|pos|position)\s*[:=]?\s+-?\d+(?:\.\d+)?\s*,\s*-?\d+(?:\.\d+)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Axis = new Regex(@"\b[xz]\s*[=:]\s*-?\d+(?:\.\d+)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex XzWords = new Regex(@"\bx\s+-?\d+(?:\.\d+)?\s+z\s+-?\d+(?:\.\d+)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Own = new Regex(
        @"\b(your|own|local player)\b[^\r\n]{0,20}\b(position|pos)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Every JSON data file (shipped in the folder, or taken from the packed build when the mod
    /// is installed without one).
    /// </summary>
    private static readonly string[] JsonFiles =
    {
        "dungeons_built.json", "dungeons.json", "raids.json", "puzzles.json",
        "named_items.json", "legendaries.json", "worldevents.json"
    };

    /// <summary>
    /// Both keys are read by LogMask before they are bound, so Active treats a missing MaskSpoilers
    /// as on and Quiet treats a missing Verbose as off.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Logging", "MaskSpoilers", true,
            "Hide what the game keeps secret from the BepInEx log (names of dungeons, raids, "
            + "puzzles, named and legendary items, world events, special pets become codes like "
            + "dungeon#3f2a; world positions become (…)). Clients only; the dedicated server logs "
            + "everything");
        Verbose = config.Bind("Logging", "Verbose", false,
            "Log everything again (Info and Debug lines of ValheimMMO too; they are left out on a "
            + "player's client so the BepInEx log doesn't give places away). Warnings and errors "
            + "are always logged. For bug reports: switch on, play, send the log");
    }

    public static void Patch(Harmony harmony)
    {
        // On the host _client stays false, so Quiet is false there and nothing is masked or
        // dropped.
        if (Headless.Is)
        {
            return;
        }
        _client = true;
        try
        {
            // This targets the Log(LogLevel, object) overload. If it is not found, nothing is
            // patched and the log is left as it is.
            var log = AccessTools.Method(typeof(ManualLogSource), "Log",
                new[] { typeof(LogLevel), typeof(object) });
            if (log == null)
            {
                return;
            }
            harmony.Patch(log, prefix: new HarmonyMethod(
                typeof(LogMask), nameof(LogPrefix)));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Log mask: could not install: " + e.Message);
        }
    }

    /// <summary>
    /// Masking is on until Bind has run.
    /// </summary>
    public static bool Active => Enabled == null || Enabled.Value;

    /// <summary>
    /// On a player's client, unless Verbose is on or the TestBridge runs, Info and Debug lines
    /// of this mod are dropped.
    /// </summary>
    public static bool Quiet => _client && !TestBridge.Enabled && (Verbose == null || !Verbose.Value);

    /// <summary>Warnings, errors and fatal lines always pass.</summary>
    public static bool Passes(LogLevel level) => ((int) level & (int) (LogLevel.Warning | LogLevel.Error | LogLevel.Fatal)) != 0;

    /// <summary>
    /// Returning false skips the original Log, so the line is dropped. Because data is ref, the
    /// masked text replaces what gets written.
    /// </summary>
    private static bool LogPrefix(ManualLogSource __instance, LogLevel level, ref object data)
    {
        if (!ReferenceEquals(__instance, Plugin.Log))
        {
            return true; // other plugins speak for themselves
        }
        if (Quiet && !Passes(level))
        {
            return false;
        }
        // Exceptions and other non-string data pass unmasked.
        if (data is not string text || !Active || TestBridge.Enabled)
        {
            return true;
        }
        try
        {
            data = Apply(text);
        }
        catch
        {
            // A log line not getting through once is better than the game not getting through.
        }
        return true;
    }

    // ---------------------------------------------------------------- masking

    /// <summary>Replaces names this game has data for with codes, and coordinates with (…).</summary>
    public static string Apply(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        // The table is built lazily, on the first line this mod logs.
        Build();
        if (_names != null)
        {
            // The regex matches without regard to case, and CodeOf lower-cases the match for
            // lookup, so "frost" and "FROST" get the same code.
            text = _names.Replace(text, m => CodeOf(m.Value));
        }
        // Own-position sentences are kept: spoiling your own position in your own log puts
        // nobody in danger.
        if (!Own.IsMatch(text))
        {
            // Only tuples that look like positions are masked; small whole numbers stay.
            text = Tuple.Replace(text, m => IsCoordinate(m.Value) ? "(…)" : m.Value);
            // Tuples are replaced first, so "at (120, 340)" no longer has digits left for AtXz.
            // AtXz keeps the leading word: "near 120, -340" becomes "near (…)".
            text = AtXz.Replace(text, m => m.Groups[1].Value + " (…)");
            // Only x and z are matched, so "y=35" alone stays.
            text = Axis.Replace(text, m => char.ToLowerInvariant(m.Value[0]) + "=…");
            text = XzWords.Replace(text, "x … z …");
        }
        return text;
    }

    /// <summary>A tuple is a position when it has three numbers, or a number with decimals, or one of 50 or more.</summary>
    private static bool IsCoordinate(string tuple)
    {
        // "(3, 4)" stays. "(0.5, 1)", "(120, 4)" and "(1, 2, 3)" are masked.
        var numbers = Regex.Matches(tuple, @"-?\d+(?:\.\d+)?").Cast<Match>().ToList();
        if (numbers.Count >= 3)
        {
            return true;
        }
        foreach (var n in numbers)
        {
            if (n.Value.Contains(".")
                || Math.Abs(double.Parse(n.Value, CultureInfo.InvariantCulture)) >= 50d)
            {
                return true;
            }
        }
        return false;
    }

    // Codes instead of removal: a fault report still says which one happened, and the table
    // that can decode it stays on the machine that has the data files.

    private static string CodeOf(string name)
        => _nameToCode != null && _nameToCode.TryGetValue(name.ToLowerInvariant(), out var code) ? code : name;

    /// <summary>A code back to its name, on the machine that has the table.</summary>
    public static string Decode(string text)
    {
        Build();
        if (string.IsNullOrEmpty(text) || _codeToName == null)
        {
            return text;
        }
        return Regex.Replace(text, @"\b[a-z]+#[0-9a-f]{4}\b",
            m => _codeToName.TryGetValue(m.Value, out var name) ? name : m.Value);
    }

    /// <summary>Everything there is to hide: code and name.</summary>
    public static IEnumerable<KeyValuePair<string, string>> Table()
    {
        Build();
        return _codeToName ?? new Dictionary<string, string>();
    }

    private static void Build()
    {
        // Other threads see _building and log plain text instead of waiting on the lock. lock is
        // re-entrant, so on the building thread it is _building, not the lock, that stops a
        // recursive Build.
        if (_names != null || _building)
        {
            return; // a line logged while this table is being read gets through plain
        }
        lock (Gate)
        {
            if (_names != null || _building)
            {
                return;
            }
            _building = true;
            try
            {
                // Keys are compared without regard to case, and Add keeps the first kind, so the
                // order of JsonFiles, then pets, decides the kind of a name found twice.
                var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in JsonFiles)
                {
                    ReadJson(f, found);
                }
                ReadPets(found);

                // Names are taken in sorted order; the first name per code keeps it.
                var codeToName = new Dictionary<string, string>();
                var nameToCode = new Dictionary<string, string>();
                // The sort keeps code assignment the same on every run. When two names of one kind
                // hash alike, the later name gets no code and stays plain.
                foreach (var entry in found.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                {
                    // A hash of 16170 for a raid name gives "raid#3f2a".
                    var code = entry.Value + "#" + Hash(entry.Key).ToString("x4");
                    if (!codeToName.ContainsKey(code))
                    {
                        codeToName[code] = entry.Key;
                        nameToCode[entry.Key.ToLowerInvariant()] = code;
                    }
                }

                // Longest first, so a name containing a shorter one is matched whole. The
                // lookarounds skip matches inside a word or next to '#', so an existing code is
                // not masked again.
                var names = nameToCode.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape).ToArray();
                _codeToName = codeToName;
                _nameToCode = nameToCode;
                // "(?!)" never matches. An empty alternation would match at every position.
                _names = new Regex(names.Length == 0
                        ? "(?!)"
                        : @"(?<![\w#])(?:" + string.Join("|", names) + @")(?![\w#])",
                    RegexOptions.IgnoreCase | RegexOptions.Compiled);
            }
            catch
            {
                // No table means a log that names things, not a log that throws on every line.
                _names = new Regex("(?!)");
            }
            finally
            {
                _building = false;
            }
        }
    }

    /// <summary>
    /// Both dungeon files fall to the default "dungeon".
    /// </summary>
    private static string KindOf(string file) =>
        file.StartsWith("raids") ? "raid"
        : file.StartsWith("puzzles") ? "puzzle"
        : file.StartsWith("named") ? "item"
        : file.StartsWith("legend") ? "legend"
        : file.StartsWith("worldevents") ? "event"
        : "dungeon";

    private static void ReadJson(string file, Dictionary<string, string> found)
    {
        try
        {
            string text = null;
            // A file next to the DLL takes precedence over the embedded resource.
            var onDisk = Path.Combine(Path.GetDirectoryName(typeof(LogMask).Assembly.Location) ?? "", file);
            if (File.Exists(onDisk))
            {
                text = File.ReadAllText(onDisk);
            }
            else
            {
                var asm = typeof(LogMask).Assembly;
                var resource = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(file, StringComparison.OrdinalIgnoreCase));
                if (resource == null)
                {
                    return; // nothing to hide means the log stays as written
                }
                using var stream = new StreamReader(asm.GetManifestResourceStream(resource));
                text = stream.ReadToEnd();
            }
            var root = JObject.Parse(text);
            var kind = KindOf(file);
            foreach (var entry in root.Properties())
            {
                // Only top-level arrays are read, and only their object elements.
                if (entry.Value is not JArray items || entry.Name == "procs" || entry.Name == "onUses")
                {
                    continue;
                }
                foreach (var item in items.OfType<JObject>())
                {
                    // A missing "name" or "id" casts to null, which Add ignores.
                    Add(found, (string) item["name"], kind, isId: false);
                    Add(found, (string) item["id"], kind, isId: true);
                }
            }
        }
        catch
        {
            // An unreadable file only means fewer names are masked.
        }
    }

    private static void ReadPets(Dictionary<string, string> found)
    {
        try
        {
            // Pets named after their creature stay; the others, and their dungeons, are masked.
            foreach (var pet in PetCatalog.All.Concat(PetCatalog.Rewards).Concat(PetCatalog.Specials))
            {
                // Reward pets are always masked. A creature-sourced pet that is not a reward is
                // never masked.
                if (pet.Source != PetSource.Wild || pet.Reward)
                {
                    Add(found, pet.Display, "pet", isId: false);
                    Add(found, pet.DungeonName, "dungeon", isId: false);
                }
            }
        }
        catch
        {
            // Same for the pet catalogue: fewer names masked, nothing more
        }
    }

    private static void Add(Dictionary<string, string> found, string name, string kind, bool isId)
    {
        // Names under 4 characters are never masked. Ids also need 6 or more characters and an
        // underscore.
        if (string.IsNullOrWhiteSpace(name) || name.Length < 4)
        {
            return; // too short to be worth masking
        }
        if (isId)
        {
            // Only ids shaped like prefab ids (with an underscore) are masked; a short
            // lower-case word in a log line is not a name this game has at all.
            if (name.Length < 6 || name.IndexOf('_') < 0)
            {
                return;
            }
        }
        if (!found.ContainsKey(name))
        {
            found[name] = kind;
        }
    }

    /// <summary>Stable across runs (string.GetHashCode is not) and case-blind.</summary>
    private static int Hash(string name)
    {
        // These are the 32-bit FNV-1a offset and prime over the lower-cased UTF-8 bytes. The same
        // name gives the same code on any machine with the same data files.
        const uint offset = 2166136261, prime = 16777619;
        uint value = offset;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(name.ToLowerInvariant()))
        {
            value = (value ^ b) * prime;
        }
        // XORs the high half into the low half and keeps 16 bits, 0 to 65535, so the code has four
        // hex digits.
        return (int) ((value ^ (value >> 16)) & 0xffff);
    }
}
