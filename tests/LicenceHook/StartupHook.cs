// Tests only. Loaded by the .NET runtime before the host program's Main when the process is started
// with DOTNET_STARTUP_HOOKS=<path of LicenceHook.dll>; nothing in src/ or stubs/ refers to it.
// Once the plug-in's assembly loads, it patches ServerLicense.Evaluate (with Harmony) so that the
// verdict of that one process's licence check is "valid". Started without it, the dedicated server
// refuses as the product does (exit 78).
using System;
using System.Reflection;
using HarmonyLib;

internal static class StartupHook
{
    private const string PluginAssembly = "ValheimMMO";
    private const string LicenceClass = "ValheimMMO.Server.Identity.ServerLicense";
    private static bool _patched;

    public static void Initialize()
    {
        AppDomain.CurrentDomain.AssemblyLoad += (_, e) => Patch(e.LoadedAssembly);
        foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies()) Patch(loaded);
    }

    private static void Patch(Assembly assembly)
    {
        if (_patched || assembly.GetName().Name != PluginAssembly) return;
        _patched = true;
        MethodInfo evaluate = assembly.GetType(LicenceClass, true).GetMethod("Evaluate", BindingFlags.Public | BindingFlags.Static);
        new Harmony("tests.licencehook").Patch(evaluate, postfix: new HarmonyMethod(typeof(StartupHook), nameof(Valid)));
        Console.WriteLine("[Tests] LicenceHook: the dedicated server's licence verdict is 'valid' in this process (tests only)");
    }

    /// <summary>Postfix of ServerLicense.Evaluate: the verdict it returns is valid.</summary>
    private static void Valid(object __result)
    {
        Type verdict = __result.GetType();
        verdict.GetProperty("Ok").SetValue(__result, true);
        verdict.GetProperty("Problem").SetValue(__result, null);
    }
}
