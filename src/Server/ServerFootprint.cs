using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Profiling;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Raids;
using ValheimMMO.World;
using ValheimMMO.WorldEvents;

namespace ValheimMMO.Server;

/// <summary>
/// Startup timings, memory and object counts of the plugin, written to the log and handed to the monitor panel.
/// </summary>
public static class ServerFootprint
{
    public static int PatchTypesApplied;  // patch classes left to Harmony
    public static int PatchTypesSkipped;  // ...and the client-only ones kept off a headless server
    public static long StartupMs;         // plugin startup, full
    public static long BindMs;            // config bindings
    public static long PatchMs;           // all Harmony patches
    public static long ManagedAtLoadedMb; // .Net heap at the end of startup
    public static long ProcessAtLoadedMb; // OS working set at the same point
    private static readonly Stopwatch Since = Stopwatch.StartNew();

    /// <summary>Patch classes that were not applied, because they had patch methods but no [HarmonyPatch] on the class, or because
    /// Harmony refused them; the other patch classes still start</summary>
    public static readonly List<string> PatchFailures = new();

    /// <summary>Before anything of the mod is read or created, so the whole startup can be measured.</summary>
    public static void Begin()
    {
        // The false argument means no collection is forced, so this is the heap as it stands,
        // garbage included. The same holds for every other GetTotalMemory(false) here.
        _startManaged = GC.GetTotalMemory(false);
    }

    /// <summary>Applies every patch class of the assembly on its own, so one that fails does not stop the others; on a headless
    /// server the client-only ones are left out.</summary>
    public static void Patch(Harmony harmony, System.Reflection.Assembly assembly)
    {
        foreach(Type type in AccessTools.GetTypesFromAssembly(assembly))
        {
            if(!HasHarmonyAttribute(type))
                continue;
            // Only a class whose methods carry a Harmony attribute but whose class does not gets
            // here. It is logged and listed as a failure and is never handed to Harmony.
            if(type.GetCustomAttributes(typeof(HarmonyAttribute), true).Length == 0)
            {
                Plugin.Log.LogError(@"Patch class " + type.FullName + @" has patch methods but no [HarmonyPatch] on the class: they are not applied");
                PatchFailures.Add(type.FullName);
                continue;
            }
            // A skipped class never reaches Harmony and is not counted as applied, so applied plus
            // skipped plus failures covers every patch class.
            if(Headless.Is && Headless.SkippedOnServer(type)) { PatchTypesSkipped++; continue; }
            // Applied is counted only after Patch returns. A throwing class goes to PatchFailures,
            // and the loop moves on to the next type.
            try { harmony.CreateClassProcessor(type).Patch(); PatchTypesApplied++; }
            catch(Exception exception) { Plugin.Log.LogError("Patch class " + type.FullName + " failed and was skipped: " + exception.Message); PatchFailures.Add(type.FullName); }
        }
    }

    /// <summary>True when the class or one of its own methods carries a Harmony attribute</summary>
    private static bool HasHarmonyAttribute(Type type)
    {
        if(type.GetCustomAttributes(typeof(HarmonyAttribute), true).Length != 0) return true;
        foreach(var method in type.GetMethods(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            if(method.GetCustomAttributes(typeof(HarmonyAttribute), true).Length != 0) return true;
        return false;
    }

    /// <summary>The line the log gets at the end of startup: how long the plugin took to get there, how much of the patching was
    /// skipped on a headless build, and the managed heap and process memory right after</summary>
    public static void Loaded(long total, long bind, long patch)
    {
        // The patch argument includes the bind time, so the patch time is the difference. For
        // example, with bind 120 and patch 450 the patches took 330 ms, and "the rest" is total
        // minus 450.
        StartupMs = total; BindMs = bind; PatchMs = patch - bind;
        ManagedAtLoadedMb = GC.GetTotalMemory(false) >> 20;
        ProcessAtLoadedMb = ProcessMb();
        Plugin.Log.LogInfo(@"Footprint: plugin ready in " + total + @" ms (config " + bind + @" ms, patches " + PatchMs + @" ms" + (Headless.Is ? @", " + PatchTypesApplied + @" patch classes applied, " + PatchTypesSkipped + @" client-only ones left out" : @"") + @", the rest " + (total - patch) + @" ms); managed " + ManagedAtLoadedMb + @" MB (+" + (ManagedAtLoadedMb - (_startManaged >> 20)) + @" MB since Awake), " + @"process " + ProcessAtLoadedMb + @" MB, " + (Headless.Is ? @"headless" : @"with screen"));
    }

    /// <summary>Working set of this process in MB, 0 when it cannot be read</summary>
    public static long ProcessMb()
    {
        // Windows reports bytes (>> 20), while VmRSS is in kB (>> 10), so "VmRSS: 524288 kB" gives
        // 512 MB. A throw, a failed call or no VmRSS line falls through to the Process reading
        // below.
        try
        {
            if(Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // cb carries the struct size, which is also passed as the size argument. Because
                // the fields are nuint, this is 72 bytes in a 64-bit process and 40 in a 32-bit
                // one.
                var counters = new ProcessMemoryCounters { cb = (uint)Marshal.SizeOf(typeof(ProcessMemoryCounters)) };
                if(GetProcessMemoryInfo(GetCurrentProcess(), out counters, counters.cb)) return (long)(ulong)counters.WorkingSetSize >> 20;
            }
            // on Linux VmRSS is what the kernel says it has handed out to this process
            else if(System.IO.File.Exists("/proc/self/status"))
                foreach(string line in System.IO.File.ReadAllLines("/proc/self/status"))
                    if(line.StartsWith("VmRSS:", StringComparison.Ordinal)) return long.Parse(new string(line.Where(char.IsDigit).ToArray())) >> 10;
        }
        catch(Exception) { }
        // This is the last resort. When it also throws, the result is 0, so a 0 in the log means
        // unreadable rather than empty.
        try
        {
            using var process = Process.GetCurrentProcess();
            process.Refresh();
            return process.WorkingSet64 >> 20;
        }
        catch(Exception) { return 0; }
    }

    /// <summary>Every ten minutes once the world is up: memory, objects and GC counts, so the drift of the box over time can be read
    /// from the log</summary>
    private static void Periodic()
    {
        // This is real time since launch, so it is not affected by the game's time scale or by
        // pauses.
        float up = Time.realtimeSinceStartup;
        // The first call only sets the schedule. Since Tick calls this only once the world line is
        // out, the first periodic line comes about eleven minutes after the world was first seen.
        if(_nextPeriodic < 0) { _nextPeriodic = up + 600; return; } // first one ten minutes in: the load is not the drift
        if(up < _nextPeriodic) return;
        _nextPeriodic = up + 600;
        try
        {
            long process = ProcessMb();
            int instances = -1;
            // the scene's live instances, read from its private dictionary
            try { instances = InstancesOf(ZNetScene.instance).Count; } catch(Exception) { }
            // Unity's native allocations and the mono heap, next to the managed heap
            long unityAllocated = Profiler.GetTotalAllocatedMemoryLong() >> 20;
            long unityReserved = Profiler.GetTotalReservedMemoryLong() >> 20;
            long monoUsed = Profiler.GetMonoUsedSizeLong() >> 20;
            long monoHeap = Profiler.GetMonoHeapSizeLong() >> 20;
            // The first line shows +0 because there is no earlier reading. After that the sign is
            // explicit, as in +12 or -3. An instance count of -1 means the private dictionary
            // could not be read.
            Plugin.Log.LogInfo(@"Footprint: up " + (up / 60f).ToString(@"0") + @" min; process " + process + @" MB (" + (_lastProcessMb < 0 ? 0 : process - _lastProcessMb).ToString(@"+0;-0;0") + @" in 10 min), managed " + (GC.GetTotalMemory(false) >> 20) + @" MB " + @"(mono used " + monoUsed + @" MB of heap " + monoHeap + @" MB), unity allocated " + unityAllocated + @" MB of " + unityReserved + @" reserved, " + ZDOMan.instance.NrOfObjects() + @" ZDOs, " + instances + @" instances, " + Character.GetAllCharacters().Count + @" characters, " + ServerLean.FrozenCount + @" frozen, " + @"GC " + GC.CollectionCount(0) + @"/" + GC.CollectionCount(2) + @" (gen0/gen2)");
            // This is updated only after the line was written, so a failed line does not shift the
            // next delta.
            _lastProcessMb = process;
        }
        catch(Exception exception) { Plugin.Log.LogWarning(@"Footprint: periodic line failed: " + exception.Message); }
    }

    /// <summary>Canvases in loaded scenes, and those of them under one of the mod's objects, with the roots they are on</summary>
    private struct UiCount { public int canvases, modCanvases, modRoots; public List<string> Names; }

    private static ServerFootprint.UiCount UiObjects()
    {
        var count = new ServerFootprint.UiCount { Names = new List<string>() };
        // This is a set so that several canvases under one root count once, which makes modRoots
        // never larger than modCanvases.
        var roots = new HashSet<string>();
        foreach(var canvas in Resources.FindObjectsOfTypeAll<Canvas>())
        {
            if(canvas == null) continue;
            // only canvases in a scene are counted, not assets that are merely loaded
            if(!canvas.gameObject.scene.IsValid()) continue;
            count.canvases++;
            Transform root = canvas.transform; bool mod = false;
            // The loop walks to the top, so root ends as the outermost transform. Mod is true when
            // the canvas itself or any ancestor has one of the mod's prefixes.
            for(var t = canvas.transform; t != null; t = t.parent)
            {
                root = t;
                if(IsOurs(t.name)) mod = true;
            }
            if(!mod) continue;
            count.modCanvases++;
            roots.Add(root.name);
            count.Names.Add(canvas.transform.name + @" in " + root.name);
        }
        count.modRoots = roots.Count;
        return count;
    }

    /// <summary>
    /// The prefix match is ordinal and case-sensitive, so "valheimmmo" does not count. A null name
    /// is never ours.
    /// </summary>
    private static bool IsOurs(string name) => name != null && (name.StartsWith(@"ValheimMMO", StringComparison.Ordinal) || name.StartsWith(@"MMO_", StringComparison.Ordinal));

    /// <summary>For the monitor panel: whether the build is headless, the canvases and the mod's own ones with their roots, the mod's
    /// Texture2D and Sprite with their texture memory, the count of patch classes applied and skipped, what the mod loaded, the
    /// startup timings, the memory now and at load, and seconds since the plugin started</summary>
    public static object Status()
    {
        var ui = UiObjects();
        // the mod's own Texture2D and Sprite, with the runtime memory of the textures
        int textures = 0, sprites = 0; long modTextureBytes = 0;
        foreach(var texture in Resources.FindObjectsOfTypeAll<Texture2D>())
        {
            if(texture == null || !IsOurs(texture.name)) continue;
            textures++;
            // The sum is in bytes and is reported with >> 10 as KB, so 3,145,728 bytes shows as
            // 3072.
            modTextureBytes += Profiler.GetRuntimeMemorySizeLong(texture);
        }
        foreach(var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
        {
            if(sprite != null && IsOurs(sprite.name)) sprites++;
        }
        return new
        {
            headless = Headless.Is,
            ui = new { canvases = ui.canvases, mod = ui.modCanvases, modRoots = ui.modRoots, names = ui.Names,
                       textures, sprites, textureKb = modTextureBytes >> 10 },
            patching = new { applied = PatchTypesApplied, skipped = PatchTypesSkipped },
            loaded = new
            {
                quests = QuestManager.Db.quests.Count, npcs = QuestManager.Db.npcs.Count,
                gearTiers = LootRoller.TierCount, raids = RaidDefs.All.Count, worldEvents = WorldEventDefs.Data.events.Count,
                bosses = WorldEventDefs.Data.bosses.Count, achievements = Achievements.All.Count, affixes = Affixes.All.Count(),
            },
            timings = new { startupMs = StartupMs, bindMs = BindMs, patchesMs = PatchMs },
            memory = new { managedMb = GC.GetTotalMemory(false) >> 20, processMb = ProcessMb(), managedAtLoadedMb = ManagedAtLoadedMb, processAtLoadedMb = ProcessAtLoadedMb },
            uptimeSeconds = (long)Since.Elapsed.TotalSeconds,
        };
    }

    private static bool _worldLogged;
    private static float _worldSeenAt = -1f;
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> InstancesOf = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>(@"m_instances");
    private static float _nextPeriodic = -1f;
    private static long _lastProcessMb = -1;
    private static long _startManaged;

    /// <summary>Windows PROCESS_MEMORY_COUNTERS</summary>
    private struct ProcessMemoryCounters
    {
        public uint cb;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
    }

    [DllImport(@"psapi.dll", SetLastError = true)]
    private static extern bool GetProcessMemoryInfo(IntPtr process, out ProcessMemoryCounters counters, uint size);

    [DllImport(@"kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    /// <summary>Once a world has been up for a minute, logs one line about it; after that, hands over to the periodic line</summary>
    public static void Tick()
    {
        // All three singletons must exist. Until they do, neither the 60 s clock nor the periodic
        // line runs.
        if(ZNet.instance == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
        if(_worldLogged) { Periodic(); return; }
        // The first tick with a world starts the minute. Later ticks wait until 60 s of real time
        // have passed.
        if(_worldSeenAt < 0) { _worldSeenAt = Time.realtimeSinceStartup; return; }
        if(Time.realtimeSinceStartup - _worldSeenAt < 60) return;
        // This is set before the line is written, so the world line is attempted only once even if
        // writing it throws.
        _worldLogged = true;
        Plugin.Log.LogInfo(@"Footprint: world up " + Time.realtimeSinceStartup.ToString(@"0") + @" s after launch; " +
            @"managed " + (GC.GetTotalMemory(false) >> 20) + @" MB, process " + ProcessMb() + @" MB, " +
            ZDOMan.instance.NrOfObjects() + @" ZDOs, " + UiObjects().canvases + @" canvases");
    }
}
