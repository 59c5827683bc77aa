// Tests only. Loaded by the .NET runtime before the host program's Main when the process is started
// with DOTNET_STARTUP_HOOKS=<path of LicenceHook.dll>; nothing in src/ or stubs/ refers to it.
// Once the plug-in's assembly loads, it patches ServerLicense.Evaluate (with Harmony) so that the
// verdict of that one process's licence check is the one a licensed server has: valid, with its licence
// for the realm LICENCEHOOK_REALM (default "test") on 127.0.0.1/localhost and this game port.
// With LICENCEHOOK_REALM_KEY naming a PEM key pair that the tests made, this process also trusts that
// key as a realm identity key (in the developer key's place in RealmKeys.Realm: the realm signs its hub
// requests and proofs with it, and clients accept its proofs) and as the licensing key (in place of
// RealmKeys.Licensing's), and a server shows clients its licence document signed with it.
// Started without the hook, the dedicated server refuses as the product does (exit 78), and no key but
// the product's own is trusted.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;

internal static class StartupHook
{
    private const string PluginAssembly = "ValheimMMO";
    private const string Identity = "ValheimMMO.Server.Identity.";
    private static bool _patched;
    private static Assembly _plugin;
    private static RSA _key;
    private static string _document;
    private static readonly string Realm = (Environment.GetEnvironmentVariable("LICENCEHOOK_REALM") ?? "").Trim().ToLowerInvariant() is { Length: > 0 } r ? r : "test";

    public static void Initialize()
    {
        AppDomain.CurrentDomain.AssemblyLoad += (_, e) => Patch(e.LoadedAssembly);
        foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies()) Patch(loaded);
    }

    private static void Patch(Assembly assembly)
    {
        if (_patched || assembly.GetName().Name != PluginAssembly) return;
        _patched = true;
        _plugin = assembly;
        MethodInfo evaluate = assembly.GetType(Identity + "ServerLicense", true).GetMethod("Evaluate", BindingFlags.Public | BindingFlags.Static);
        new Harmony("tests.licencehook").Patch(evaluate, postfix: new HarmonyMethod(typeof(StartupHook), nameof(Valid)));
        Console.WriteLine($"[Tests] LicenceHook: the dedicated server's licence verdict is 'valid' for realm '{Realm}' in this process (tests only)");
        string keyFile = Environment.GetEnvironmentVariable("LICENCEHOOK_REALM_KEY");
        if (string.IsNullOrWhiteSpace(keyFile)) return;
        _key = RSA.Create();
        _key.ImportFromPem(File.ReadAllText(keyFile.Trim()));
        Trust(assembly, "Realm", "tests-realm");
        Trust(assembly, "Licensing", "tests-licence");
        MethodInfo text = assembly.GetType(Identity + "ServerLicense", true).GetMethod("TextForClients", BindingFlags.Public | BindingFlags.Static);
        new Harmony("tests.licencehook").Patch(text, postfix: new HarmonyMethod(typeof(StartupHook), nameof(Document)));
        Console.WriteLine($"[Tests] LicenceHook: this process trusts the tests' key pair in {keyFile.Trim()} as realm key 'tests-realm' and licensing key 'tests-licence' (tests only)");
    }

    /// <summary>The tests' key (its public half) takes the place of a key of RealmKeys.<paramref name="list"/> (the developer key's, else the first).</summary>
    private static void Trust(Assembly assembly, string list, string id)
    {
        RSAParameters key = _key.ExportParameters(false);
        Type trusted = assembly.GetType(Identity + "TrustedKey", true);
        var keys = (IList)assembly.GetType(Identity + "RealmKeys", true).GetField(list).GetValue(null);
        int slot = 0;
        while (slot < keys.Count && !(bool)trusted.GetField("DevOnly").GetValue(keys[slot])) slot++;
        keys[slot < keys.Count ? slot : 0] = Activator.CreateInstance(trusted, id, Convert.ToBase64String(key.Modulus), Convert.ToBase64String(key.Exponent), false);
    }

    /// <summary>Postfix of ServerLicense.TextForClients: the realm's licence document, signed with the tests' key.</summary>
    private static void Document(ref string __result)
    {
        if (_document == null)
        {
            Type licence = _plugin.GetType(Identity + "ServerLicense", true);
            var payload = new Dictionary<string, object>
            {
                ["v"] = 1, ["id"] = "tests-" + Realm, ["realm"] = Realm, ["name"] = Realm, ["kind"] = "test",
                ["hostnames"] = new[] { "127.0.0.1", "localhost" }, ["ports"] = new[] { (int)licence.GetProperty("GamePort").GetValue(null) },
                ["machine"] = licence.GetProperty("Machine").GetValue(null).ToString(),
                ["issued"] = DateTime.UtcNow.ToString("yyyy-MM-dd"), ["expires"] = DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd")
            };
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(payload));
            string prefix = (string)_plugin.GetType(Identity + "LicenseDoc", true).GetField("SignedPrefix").GetValue(null);
            byte[] signed = System.Text.Encoding.UTF8.GetBytes(prefix).Concat(bytes).ToArray();
            _document = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["format"] = (string)_plugin.GetType(Identity + "LicenseDoc", true).GetField("Format").GetValue(null), ["key"] = "tests-licence",
                ["payload"] = Convert.ToBase64String(bytes),
                ["sig"] = Convert.ToBase64String(_key.SignData(signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            });
        }
        __result = _document;
    }

    /// <summary>Postfix of ServerLicense.Evaluate: the verdict it returns is valid and holds the realm's licence.</summary>
    private static void Valid(object __result, int gamePort)
    {
        Type verdict = __result.GetType();
        Type payload = _plugin.GetType(Identity + "LicensePayload", true);
        int port = gamePort >= 0 ? gamePort : (int)_plugin.GetType(Identity + "ServerLicense", true).GetProperty("GamePort").GetValue(null);
        object licence = Activator.CreateInstance(payload);
        payload.GetField("V").SetValue(licence, 1);
        payload.GetField("Id").SetValue(licence, "tests-" + Realm);
        payload.GetField("Realm").SetValue(licence, Realm);
        payload.GetField("Name").SetValue(licence, Realm);
        payload.GetField("Kind").SetValue(licence, "test");
        payload.GetField("Hostnames").SetValue(licence, new List<string> { "127.0.0.1", "localhost" });
        payload.GetField("Ports").SetValue(licence, new List<int> { port });
        payload.GetField("Issued").SetValue(licence, DateTime.UtcNow.Date);
        payload.GetField("Expires").SetValue(licence, DateTime.UtcNow.Date.AddDays(30));
        verdict.GetProperty("Ok").SetValue(__result, true);
        verdict.GetProperty("Problem").SetValue(__result, null);
        verdict.GetProperty("License").SetValue(__result, licence);
        verdict.GetProperty("KeyId").SetValue(__result, "tests (LicenceHook)");
        verdict.GetProperty("DaysLeft").SetValue(__result, 30.0);
    }
}
