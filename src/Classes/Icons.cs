using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Utils;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.UI;

namespace ValheimMMO.Classes
{
    // UI art lookup: the sprite for a class / branch / node / ability, or null — and every
    // caller then falls back to a vanilla item icon.
    //
    // Keys are lowercase; diacritics fold to their base letter, and runs of anything that isn't
    // a letter or digit join into one '-' ("Hunter's Focus" → hunter-s-focus).
    // A loose PNG at icons/<key>.png next to the plugin DLL wins; otherwise the embedded
    // data file icons/<key>.png is used.
    public static class Icons
    {
        static string _dir;
        static string Dir => _dir ?? (_dir = Path.Combine(
            Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "icons"));

        public static string Slug(string name)
        {
            var folded = name.ToLowerInvariant()
                .Replace("ö", "o").Replace("í", "i").Replace("á", "a").Replace("é", "e")
                .Replace("ó", "o").Replace("ú", "u").Replace("ý", "y").Replace("ð", "d")
                .Replace("þ", "th").Replace("æ", "ae").Replace("ø", "o");
            // Lowercased before folding, so only lowercase forms need replacing, and any non-ASCII
            // character left becomes '-': "Þórr" → "thorr", "Ægir" → "aegir". A null name throws.
            var s = new string(folded.Select(c => c < 128 && char.IsLetterOrDigit(c) ? c : '-').ToArray());
            while (s.Contains("--")) s = s.Replace("--", "-");
            // A name with no ASCII letter or digit gives an empty slug.
            return s.Trim('-');
        }

        /// <summary>
        /// Misses are stored as null too, so a missing icon is probed once and a PNG added later is
        /// not seen while the process runs.
        /// </summary>
        static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        // ImageConversion.LoadImage(Texture2D, byte[]) is bound by reflection.
        static readonly MethodInfo LoadImage = System.Type.GetType(
            "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

        public static Sprite Get(string key)
        {
            if (Cache.TryGetValue(key, out var hit)) return hit;
            Sprite sp = null;
            // '/' in the key becomes subfolders on disk; the embedded path keeps '/'.
            var file = Path.Combine(Dir, key.Replace('/', Path.DirectorySeparatorChar) + ".png");
            if (File.Exists(file)) sp = AssetUtils.LoadSpriteFromFile(file);
            else
            {
                // Fallback: the same set embedded as data files.
                var bytes = DataFiles.Bytes("icons/" + key + ".png");
                if (bytes != null)
                {
                    // The 2x2 size is a placeholder: LoadImage resizes the texture to the PNG, and
                    // the sprite rect is read afterwards.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // If the method could not be bound or decoding fails, sp stays null.
                    if (LoadImage != null && (bool)LoadImage.Invoke(null, new object[] { tex, bytes }))
                        sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                            new Vector2(.5f, .5f));
                }
            }
            if (sp)
            {
                sp.name = "ValheimMMO_" + key;
                sp.texture.wrapMode = TextureWrapMode.Clamp;
                sp.texture.filterMode = FilterMode.Bilinear;
            }
            return Cache[key] = sp; // null = not found: the caller falls back to the item icon
        }

        static Sprite Item(string prefab) => UiKit.ItemIcon(prefab);

        public static Sprite Class(ClassDef cls) =>
            cls == null ? null : Get("class/" + cls.Id) ?? Item(cls.IconItem);

        public static Sprite Ability(ClassDef cls, AbilityDef a) =>
            a == null ? null : (cls != null ? Get("ability/" + cls.Id + "/" + Slug(a.Name)) : null)
                               ?? Item(a.IconItem);

        // Looks the ability up by name across all classes.
        public static Sprite Ability(string abilityName)
        {
            foreach (var c in ClassRegistry.Classes.Values)
            {
                // Exact, case-sensitive name match. The first class found wins, and no match
                // returns null with no item fallback.
                var a = c.Abilities.FirstOrDefault(x => x.Name == abilityName);
                if (a != null) return Ability(c, a);
            }
            return null;
        }

        public static Sprite Spec(string classId, MasteryTrees.Branch b) =>
            b == null ? null : Get("spec/" + classId + "/" + Slug(b.Name))
                               ?? Item(b.Icon);

        /// <summary>
        /// Node ids are used as given, not slugged. Without node art the node's item icon is used,
        /// then the branch's.
        /// </summary>
        public static Sprite Node(string classId, MasteryTrees.Branch b, MasteryTrees.Node n) =>
            n == null ? null : Get("node/" + classId + "/" + n.Id)
                               ?? Item(n.Icon) ?? Item(b != null ? b.Icon : null);
    }
}
