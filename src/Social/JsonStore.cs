using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using Newtonsoft.Json;
using ValheimMMO.Core;

namespace ValheimMMO.Social
{
    // A small JSON file per world for one feature, kept under BepInEx/config/ValheimMMO.
    internal static class JsonStore
    {
        // ObjectCreationHandling.Replace so loading state files into a fresh object
        // doesn't merge over its initializers.
        readonly static JsonSerializerSettings ReadSettings =
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

        public static string PathFor(string feature, string world)
        {
            // Anything but letters, digits, "_" and "-" becomes "_", so a world name can't add
            // path parts. For example, "My World!" gives "My_World_".
            string clean = Regex.Replace(world, "[^A-Za-z0-9_\\-]", "_");
            return Path.Combine(Paths.ConfigPath, "ValheimMMO", feature + "_" + clean + ".json");
        }

        /// <summary>
        /// When the loader gives null, the caller gets a fresh default instance instead.
        /// </summary>
        public static T Load<T>(string path, string what) where T : class, new() =>
            AtomicFile.Load(path, what, s => JsonConvert.DeserializeObject<T>(s, ReadSettings)) ?? new T();

        public static void Save(string path, object value)
        {
            // A world's first save may come before the folder exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            AtomicFile.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }
    }
}
