using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Newtonsoft.Json;

namespace ValheimMMO.World.Builds
{
    /// <summary>
    /// Loading & saving of the build-blueprint files.
    ///
    /// Blueprints are embedded in the DLL (resources are named
    /// "blueprints/&lt;name&gt;.json"), so the mod still runs with nothing but
    /// ValheimMMO.dll in plugins/.
    ///
    /// An override directory (config/ValheimMMO/blueprints/) wins over the
    /// embedded copy, so a single blueprint can be fixed without rebuilding.
    /// "Save" writes there.
    /// </summary>
    public static class BuildFiles
    {
        public static string OverrideDir
        {
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "blueprints"); }
        }

        /// Raw JSON text of a blueprint: override directory first, then the
        /// embedded copy. Null if neither exists.
        public static string ReadText(string name)
        {
            // Only the override read is guarded, so an unreadable override is logged and the
            // embedded copy is used.
            try
            {
                string overridePath = Path.Combine(OverrideDir, name + ".json");
                if (File.Exists(overridePath))
                    return File.ReadAllText(overridePath);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Builds: can't read override " + name + ": " + e.Message); }

            Assembly asm = typeof(BuildFiles).Assembly;
            using (var s = asm.GetManifestResourceStream("blueprints/" + name + ".json"))
            {
                // No embedded resource has that exact name, so the blueprint exists nowhere.
                if (s == null) return null;
                using (var r = new StreamReader(s)) return r.ReadToEnd();
            }
        }

        /// Typed load. Null if the blueprint is missing or unreadable.
        public static T Load<T>(string name) where T : class
        {
            string text = ReadText(name);
            if (text == null) return null;
            // An override that reads but fails to parse is not retried against the embedded copy,
            // so the caller gets null.
            try { return JsonConvert.DeserializeObject<T>(text); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Builds: " + name + ".json is broken: " + e.Message);
                return null;
            }
        }

        /// Names of the embedded blueprints.
        public static string[] EmbeddedNames()
        {
            Assembly asm = typeof(BuildFiles).Assembly;
            // Strips prefix and extension, so "blueprints/hall.json" becomes "hall".
            return asm.GetManifestResourceNames()
                .Where(n => n.StartsWith("blueprints/"))
                .Select(n => Path.GetFileNameWithoutExtension(n.Substring("blueprints/".Length)))
                .ToArray();
        }

        /// Writes data as an override file, returns the path.
        public static string Save(string name, object data)
        {
            // Save catches no I/O errors, so they reach the caller.
            Directory.CreateDirectory(OverrideDir);
            string path = Path.Combine(OverrideDir, name + ".json");
            // Members equal to their type's default (0, false, null) are left out. On load they
            // take the class's initial values, so they round-trip only when those initial values
            // are the defaults too.
            File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore
                }));
            return path;
        }
    }
}
