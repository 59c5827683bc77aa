using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// The plug-in's own item art, by set ("bags", "misc", "jewelry", "casters", "classsets",
    /// "quivers", piece sets ...) and key (usually the item's prefab): the icon (icons/&lt;set&gt;/&lt;key&gt;.png,
    /// through Classes.Icons) and the model, a data file models/&lt;set&gt;/&lt;key&gt;.json holding the
    /// mesh (vertices, normals, uv, triangles), optionally its skin (bone names, four bone
    /// indices and weights per vertex), its texture (a PNG beside it) and the vanilla material
    /// spec it wears. Everything answers null/false when the art isn't there, and every caller
    /// then keeps the vanilla look. Dressing puts the model on an item prefab as "MMO_Model" and
    /// switches the prefab's own renderers off.
    /// </summary>
    public static class ItemModels
    {
        /// <summary>A skinned model's binding: bone names and four (index, weight) pairs per vertex.</summary>
        public class Skin
        {
            public string[] Bones;
            public int[] Index;
            public float[] Weight;
        }

        private class Model
        {
            public Mesh Mesh;
            public Skin Skin;
            public string Texture;
            public string Spec;
        }

        private static readonly Dictionary<string, Model> Models = new Dictionary<string, Model>();
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        private static readonly MethodInfo LoadImage = Type.GetType(
            "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

        private static string Path(string set, string key) => "models/" + set + "/" + key;

        /// <summary>The item's own icon, or null.</summary>
        public static Sprite Icon(string set, string key)
        {
            if (Headless.Is || string.IsNullOrEmpty(set) || string.IsNullOrEmpty(key)) return null;
            return Classes.Icons.Get(set + "/" + key);
        }

        private static Model Load(string set, string key)
        {
            if (string.IsNullOrEmpty(set) || string.IsNullOrEmpty(key)) return null;
            string path = Path(set, key);
            if (Models.TryGetValue(path, out Model cached)) return cached;
            Model model = null;
            try
            {
                byte[] bytes = DataFiles.Bytes(path + ".json");
                if (bytes != null) model = Parse(JObject.Parse(Encoding.UTF8.GetString(bytes)), key);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Item models: " + path + ".json does not read: " + e.Message);
            }
            // A miss is remembered too, so a missing model is looked for once.
            Models[path] = model;
            return model;
        }

        private static Vector3[] V3(JToken t)
        {
            float[] f = (t as JArray)?.Select(x => (float)x).ToArray() ?? new float[0];
            var v = new Vector3[f.Length / 3];
            for (int i = 0; i < v.Length; i++) v[i] = new Vector3(f[i * 3], f[i * 3 + 1], f[i * 3 + 2]);
            return v;
        }

        private static Model Parse(JObject o, string key)
        {
            Vector3[] vertices = V3(o["vertices"]);
            int[] triangles = (o["triangles"] as JArray)?.Select(x => (int)x).ToArray() ?? new int[0];
            if (vertices.Length == 0 || triangles.Length < 3 || triangles.Any(t => t < 0 || t >= vertices.Length)) return null;
            var mesh = new Mesh { name = "MMO_" + key };
            mesh.SetVertices(vertices);
            Vector3[] normals = V3(o["normals"]);
            if (normals.Length == vertices.Length) mesh.SetNormals(normals);
            float[] uv = (o["uv"] as JArray)?.Select(x => (float)x).ToArray() ?? new float[0];
            var uvs = new List<Vector2>();
            for (int i = 0; i < vertices.Length; i++)
                uvs.Add(uv.Length >= vertices.Length * 2 ? new Vector2(uv[i * 2], uv[i * 2 + 1]) : Vector2.zero);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            if (normals.Length != vertices.Length) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            Skin skin = null;
            if (o["bones"] is JArray bones)
            {
                skin = new Skin
                {
                    Bones = bones.Select(b => (string)b).ToArray(),
                    Index = (o["boneIndex"] as JArray)?.Select(x => (int)x).ToArray() ?? new int[0],
                    Weight = (o["boneWeight"] as JArray)?.Select(x => (float)x).ToArray() ?? new float[0],
                };
                // Four pairs per vertex, or no skin at all.
                if (skin.Index.Length != vertices.Length * 4 || skin.Weight.Length != vertices.Length * 4) skin = null;
            }
            return new Model { Mesh = mesh, Skin = skin, Texture = (string)o["texture"], Spec = (string)o["spec"] };
        }

        public static Mesh MeshOf(string set, string key) => Load(set, key)?.Mesh;

        public static Skin SkinOf(string set, string key) => Load(set, key)?.Skin;

        /// <summary>The model's texture name (its PNG beside the model), or null.</summary>
        public static string TextureOf(string set, string key) => Load(set, key)?.Texture;

        /// <summary>The vanilla material the model wears ("Item" or "Item:Property"), or null.</summary>
        public static string SpecOf(string set, string key) => Load(set, key)?.Spec;

        private static Texture2D TextureFile(string set, string name)
        {
            if (string.IsNullOrEmpty(name) || Headless.Is) return null;
            string path = "models/" + set + "/" + name;
            if (Textures.TryGetValue(path, out Texture2D cached)) return cached;
            Texture2D tex = null;
            byte[] bytes = DataFiles.Bytes(path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? path : path + ".png");
            if (bytes != null && LoadImage != null)
            {
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!(bool)LoadImage.Invoke(null, new object[] { tex, bytes })) tex = null;
            }
            Textures[path] = tex;
            return tex;
        }

        /// <summary>
        /// A copy of <paramref name="original"/> wearing the model's texture; the original itself
        /// when the model has none; null when there is no model.
        /// </summary>
        public static Material MaterialOf(string set, string key, Material original)
        {
            Model m = Load(set, key);
            if (m == null || original == null) return null;
            Texture2D tex = TextureFile(set, m.Texture);
            if (tex == null) return original;
            return new Material(original) { name = "MMO_" + key, mainTexture = tex };
        }

        private static Material MaterialFor(GameObject prefab, string set, string key)
        {
            string spec = SpecOf(set, key);
            Material m = spec != null ? PieceModels.VanillaMaterial(spec) : null;
            if (m != null) return m;
            Renderer first = prefab.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.sharedMaterial != null);
            return MaterialOf(set, key, first != null ? first.sharedMaterial : PieceModels.ShaderSource());
        }

        /// <summary>Puts the model under the prefab (at its attach point when it has one), its own renderers off.</summary>
        private static GameObject Attach(GameObject prefab, string set, string key, Vector3 offset, Quaternion turn, float glow)
        {
            if (prefab == null || Headless.Is) return null;
            Mesh mesh = MeshOf(set, key);
            if (mesh == null) return null;
            Material mat = MaterialFor(prefab, set, key);
            if (mat == null) return null;
            if (glow > 0f && mat.HasProperty("_EmissionColor"))
            {
                mat = new Material(mat);
                mat.SetColor("_EmissionColor", Color.white * glow);
            }
            Transform parent = prefab.transform.Find("attach") ?? prefab.transform;
            foreach (Renderer r in parent.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            var model = new GameObject("MMO_Model");
            model.transform.SetParent(parent, false);
            model.transform.localRotation = turn;
            model.transform.localPosition = offset;
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return model;
        }

        /// <summary>Dresses an item or piece prefab in its model, standing on its origin. False: no model.</summary>
        public static bool Dress(GameObject prefab, string set, string key)
        {
            Mesh mesh = MeshOf(set, key);
            if (mesh == null) return false;
            return Attach(prefab, set, key, Vector3.up * -mesh.bounds.min.y, Quaternion.identity, 0f) != null;
        }

        /// <summary>
        /// Dresses a held weapon: the model runs along the hand's up axis, held at
        /// <paramref name="grip"/> of its length from the butt, glowing at <paramref name="glow"/>.
        /// </summary>
        public static bool DressAlong(GameObject prefab, string set, string key, float grip, float glow)
        {
            Mesh mesh = MeshOf(set, key);
            if (mesh == null) return false;
            Bounds b = mesh.bounds;
            float at = b.min.y + Mathf.Clamp01(grip) * b.size.y;
            return Attach(prefab, set, key, Vector3.up * -at, Quaternion.identity, glow) != null;
        }

        /// <summary>Dresses a shield: centred on the arm's attach point, facing out.</summary>
        public static bool DressShield(GameObject prefab, string set, string key, float glow)
        {
            Mesh mesh = MeshOf(set, key);
            if (mesh == null) return false;
            return Attach(prefab, set, key, -mesh.bounds.center, Quaternion.identity, glow) != null;
        }

        /// <summary>Dresses an off-hand: a book lies flat in the hand, anything else stands in it.</summary>
        public static bool DressOffhand(GameObject prefab, string set, string key, bool book)
        {
            Mesh mesh = MeshOf(set, key);
            if (mesh == null) return false;
            Quaternion turn = book ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;
            return Attach(prefab, set, key, -(turn * mesh.bounds.center), turn, 0f) != null;
        }
    }
}
