/*
 * Builds the look of armour pieces (materials, inventory icons and ground-drop models) from
 * materials and icons borrowed from base-game armour prefabs looked up through Jotunn's
 * PrefabManager. MaterialFor picks a material for each prefab and key from a vanilla spec, the
 * set's stored material, or a flat recolour of a borrowed shader. It recolours a copy with a tint
 * or palette, adds tier glow, and caches the result. DressGround hides a drop prefab's own
 * renderers and lights and hangs a left and a right child under it, built from real set meshes or
 * generated boxes. Each child renders through MaterialsOf, so sub-meshes after the first get the
 * dark lining. Borrowed shaders, generated textures, boxes and vanilla lookups are kept in static
 * fields and dictionaries, so repeated drops reuse them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Loot
{
    /// Piece models, borrowing the set's vanilla armour materials: a
    /// prefab's own tint shifts the colour; a tier's mask glows at its
    /// strength.
    public static class PieceModels
    {
        // ground drops reuse materials and box meshes
        static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>();
        /// <summary>
        /// Keyed by the box size's string form, so requests whose sizes print the same share one
        /// mesh.
        /// </summary>
        static readonly Dictionary<string, Mesh> Boxes = new Dictionary<string, Mesh>();

        // set materials recoloured by their own palette; tinted prefabs keep
        // their tint.
        static readonly HashSet<string> PaletteMaterials = new HashSet<string> { "Ring" };

        /// <summary>
        /// Lazily filled by ShaderSource and MeshShaderSource. A failed lookup leaves them null, so
        /// later calls search again.
        /// </summary>
        static Material _shaderSource, _meshShader;

        /// <summary>
        /// Suffixes that name a piece's left and right halves in the set's stored meshes and
        /// materials.
        /// </summary>
        public static string KeyL(string prefab) => prefab + "_L";
        public static string KeyR(string prefab) => prefab + "_R";

        /// A set whose pieces store real meshes.
        public static bool HasModel(ArmorPieces.Def d)
            => d != null && ItemModels.MeshOf(d.Set, KeyL(d.Art)) != null
            && ItemModels.MeshOf(d.Set, KeyR(d.Art)) != null;

        /// The inventory icon: the set's own icon image.
        public static Sprite Icon(string set, string prefab)
            => Headless.Is ? null : Classes.Icons.Get(set + "/" + prefab);

        /// The prefab's display tint, if it has one.
        public static Color? TintOf(string prefab)
        {
            // Null is returned when the prefab has no quest definition, its tint is empty, or the
            // HTML colour string fails to parse.
            var q = QuestRewards.DefOfPrefab(prefab);
            string html = q != null && !string.IsNullOrEmpty(q.Tint) ? q.Tint : null;
            return html != null && ColorUtility.TryParseHtmlString(html, out var c) ? c : null;
        }

        /// <summary>
        /// Maps each armour weight to a flat base colour. Any weight other than Plate, Cloth or
        /// Mail falls to the default brown.
        /// </summary>
        public static Color WeightColor(Classes.ArmorWeight w)
        {
            switch (w)
            {
                case Classes.ArmorWeight.Plate: return new Color(0.58f, 0.60f, 0.64f);
                case Classes.ArmorWeight.Cloth: return new Color(0.78f, 0.74f, 0.62f);
                case Classes.ArmorWeight.Mail: return new Color(0.62f, 0.50f, 0.34f);
                default: return new Color(0.46f, 0.31f, 0.18f);
            }
        }

        /// A vanilla armour material to borrow: the leather materials are
        /// the common base shader.
        public static Material ShaderSource()
        {
            if (_shaderSource != null) return _shaderSource;
            // Probes run in order, and the first skinned renderer carrying a shared material wins.
            // Inactive children count because the lookup passes true.
            foreach (string probe in new[] { "ArmorLeatherLegs", "ArmorLeatherChest", "ArmorBronzeLegs" })
            {
                var p = PrefabManager.Instance.GetPrefab(probe);
                if (p == null) continue;
                foreach (var sk in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (sk.sharedMaterial != null) return _shaderSource = sk.sharedMaterial;
            }
            // A null result is not cached, so a later call after the prefabs load can still
            // succeed.
            return null;
        }

        /// The prefab's key material: its own vanilla borrow, else the set's,
        /// else a flat tinted stand-in.
        public static Material MaterialFor(ArmorPieces.Def d, string prefab, string key,
            Material fallbackSource = null)
        {
            // The fallback source counts only when no vanilla probe prefab is available. Without
            // either, no material can be built and callers get null.
            var source = ShaderSource() ?? fallbackSource;
            if (source == null) return null;
            string ck = prefab + "|" + key;
            // The cache key joins prefab and key, so the left and right halves of one prefab cache
            // separately. A cached null counts as a miss.
            if (Cache.TryGetValue(ck, out var cached) && cached != null) return cached;

            var spec = ItemModels.SpecOf(d.Set, key);
            // The chain runs from a vanilla spec, to the set's own stored material, to a flat
            // material built from the source.
            var m = spec != null ? VanillaMaterial(spec) : null;
            if (m == null) m = ItemModels.MaterialOf(d.Set, key, source);
            var borrowed = m;
            var tint = TintOf(prefab);
            // Tint blend weight: a pure red tint (1,0,0) lerped from white at 0.45 gives
            // (1,0.55,0.55).
            const float strength = 0.45f; // display tint
            // A palette applies only to materials listed in PaletteMaterials and only when the
            // prefab has no tint of its own, so a tint always takes precedence.
            var pal = tint == null && d != null && d.Material != null
                && PaletteMaterials.Contains(d.Material) ? SetPalettes.Get(d.Material) : null;
            if (m != null)
            {
                // Recolouring works on a copy, so the borrowed material, which other pieces may
                // share, keeps its own colour. An untouched material is passed through as is.
                var coloured = (tint != null || pal != null) ? new Material(m) : m;
                if (coloured != m) coloured.name = m.name + (pal != null ? "_" + pal.Name : "_tint");
                m = coloured;
                if (pal != null) SetPalettes.Apply(m, pal);
                else if (tint != null && m.HasProperty("_Color"))
                    m.color = Color.Lerp(Color.white, tint.Value, strength);
            }
            else
            {
                // Built when nothing could be borrowed: the source shader with its texture slots
                // cleared and emission off, so only the tint or weight colour shows.
                m = new Material(source) { name = "MMO_Piece_" + prefab };
                if (m.HasProperty("_Color"))
                    m.color = tint ?? WeightColor(d.Weight);
                foreach (string tex in new[] { "_MainTex", "_BumpMap", "_EmissionMap", "_MetallicGlossMap" })
                    if (m.HasProperty(tex)) m.SetTexture(tex, null);
                m.DisableKeyword("_EMISSION");
            }
            // The tier's glow strength comes from ArmorMasks. Zero or less skips the glow step
            // entirely.
            float glow = d != null ? ArmorMasks.Strength(d.Tier, 0) : 0f;
            if (glow > 0f)
            {
                // Glow must not land on the borrowed shared material, so it is copied first if no
                // recolour copy was made already.
                if (m == borrowed) m = new Material(borrowed) { name = borrowed.name + "_glow" };
                ArmorMasks.Glow(m, ArmorMasks.PieceMask(d.Set, d.Art ?? prefab), glow);
            }
            // Every result is cached, including the glow variant, so each prefab and key pair is
            // built only once.
            return Cache[ck] = m;
        }

        static Texture2D _matteMap;

        /// <summary>
        /// A single-pixel map, created once and shared by every material that dulls metal. The
        /// final constructor flag makes it linear, so its values are read without colour-space
        /// conversion.
        /// </summary>
        static Texture2D MatteMap()
        {
            if (_matteMap != null) return _matteMap;
            _matteMap = new Texture2D(1, 1, TextureFormat.RGBA32, false, true) { name = "mmo_matte_metal" };
            _matteMap.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.08f)); // non-metallic, maximally rough
            _matteMap.Apply();
            return _matteMap;
        }

        /// Ring-mail finishing: the borrowed leather shader emits from its
        /// own metal mask, so the mask decides, not _Metallic. Feed it a
        /// matte map.
        public static void DullRingMail(Material m, bool keepColor = false)
        {
            if (m == null) return;
            // keepColor: the set materials carried the family's own palette
            if (!keepColor && m.HasProperty("_Color"))
                m.SetColor("_Color", new Color(0.36f, 0.31f, 0.27f));
            // Each property is checked first because the borrowed shader may lack it. Setting the
            // smoothness names to 0.06 covers the different spellings shaders use.
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.06f);
            if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", 0.06f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.06f);
            // The metal-mask slots get the matte map rather than null, so the shader reads a matte
            // mask instead of the original metal texture.
            foreach (string tex in new[] { "_MetallicGlossMap", "_ChestMetal", "_LegsMetal" })
                if (m.HasProperty(tex)) m.SetTexture(tex, MatteMap());
            // Emission is cleared both by colour and by keyword, so nothing lights up through the
            // mask.
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            m.DisableKeyword("_EMISSION");
        }

        static Texture2D _darkMap;

        /// <summary>
        /// A near-black sRGB pixel, built once, fills the lining's colour slots.
        /// </summary>
        static Texture2D DarkMap()
        {
            if (_darkMap != null) return _darkMap;
            _darkMap = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            { name = "mmo_lining_dark" };
            _darkMap.SetPixel(0, 0, new Color(0.05f, 0.04f, 0.035f));
            _darkMap.Apply();
            return _darkMap;
        }

        static Material _lining;

        /// The mail lining: the borrowed shader with every texture slot
        /// black, so sub-mesh 1 (the body's trouser fabric) reads dark while
        /// sub-mesh 0 (the rings) keeps the tier palette.
        public static Material LiningMaterial()
        {
            // Built once and shared by every mesh. It stays null and is retried while no shader
            // source exists.
            if (_lining != null) return _lining;
            var source = ShaderSource();
            if (source == null) return null;
            var m = new Material(source) { name = "MMO_Lining" };
            // Slots are sorted by name. Bump or Normal slots are cleared first, so a name
            // containing both "Normal" and "Metal" is cleared. Metal or Gloss slots get the matte
            // map, and every other slot gets the dark pixel.
            foreach (string tex in m.GetTexturePropertyNames())
            {
                if (tex.Contains("Bump") || tex.Contains("Normal")) m.SetTexture(tex, null);
                else if (tex.Contains("Metal") || tex.Contains("Gloss")) m.SetTexture(tex, MatteMap());
                else m.SetTexture(tex, DarkMap());
            }
            // White keeps the dark texture's own colour unchanged, and the zero metallic and
            // smoothness values stop any shine on the lining.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0f);
            if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", 0f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0f);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            m.DisableKeyword("_EMISSION");
            m.DisableKeyword("_NORMALMAP");
            m.DisableKeyword("_METALLICGLOSSMAP");
            return _lining = m;
        }

        /// One material per sub-mesh: a mail mesh's legs band is the body's
        /// trouser fabric (sub-mesh 1) — dark lining instead of echoing the
        /// tier's rings.
        public static Material[] MaterialsOf(Mesh mesh, Material mat)
        {
            // A null or single sub-mesh mesh gets just the given material.
            if (mesh == null || mesh.subMeshCount < 2) return new[] { mat };
            // With three sub-meshes the result is [mat, lining, lining]. If no lining can be
            // built, every slot falls back to mat.
            var lining = LiningMaterial() ?? mat;
            var mats = new Material[mesh.subMeshCount];
            mats[0] = mat;
            for (int i = 1; i < mats.Length; i++) mats[i] = lining;
            return mats;
        }

        static readonly Dictionary<string, Material> Vanilla = new Dictionary<string, Material>();

        /// A vanilla item's armour material, found through Jotunn's prefab
        /// map.
        public static Material VanillaMaterial(string spec)
        {
            // Nulls are cached too, so a spec that failed once returns null here at once, without
            // logging again.
            if (Vanilla.TryGetValue(spec, out var cached)) return cached;
            Material m = null;
            try
            {
                // The spec is either "Item" or "Item:Prop". For "Item:_ChestTex", item is "Item"
                // and prop is "_ChestTex".
                int at = spec.IndexOf(':');
                string item = at < 0 ? spec : spec.Substring(0, at);
                string prop = at < 0 ? null : spec.Substring(at + 1);
                var prefab = PrefabManager.Instance.GetPrefab(item);
                // A spec with no property takes the first shared material found on the item's
                // skinned renderers.
                if (prefab != null && prop == null)
                {
                    // another set's worn piece: borrow its clone material
                    foreach (var sk in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    { if (sk.sharedMaterial != null) { m = sk.sharedMaterial; break; } }
                }
                else if (prefab != null)
                {
                    // With a property, the texture of that name is read from the item's armour
                    // material. A missing ItemDrop, material or texture leaves m null.
                    var source = prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_armorMaterial;
                    var tex = source != null && source.HasProperty(prop) ? source.GetTexture(prop) : null;
                    var shader = MeshShaderSource() ?? ShaderSource();
                    if (tex != null && shader != null)
                    {
                        m = new Material(shader) { name = "MMO_" + spec.Replace(':', '_') };
                        m.mainTexture = tex;
                        // Companion slot names come from swapping "Tex" in the property.
                        // "_ChestTex" gives "_ChestBumpMap" and "_ChestMetal". Replace swaps every
                        // "Tex" in the name.
                        string bump = prop.Replace("Tex", "BumpMap");
                        string gross = prop.Replace("Tex", "Metal");
                        if (m.HasProperty("_BumpMap"))
                        {
                            var nmap = source.HasProperty(bump) ? source.GetTexture(bump) : null;
                            m.SetTexture("_BumpMap", nmap);
                            // The normal-map keyword follows whether a bump texture was found, so
                            // the shader samples no empty slot.
                            if (nmap != null) m.EnableKeyword("_NORMALMAP"); else m.DisableKeyword("_NORMALMAP");
                        }
                        if (m.HasProperty("_MetallicGlossMap"))
                            m.SetTexture("_MetallicGlossMap",
                                source.HasProperty(gross) ? source.GetTexture(gross) : null);
                        // Metallic is zero, colour white and emission black, so the borrowed
                        // texture shows as is.
                        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                        m.DisableKeyword("_EMISSION");
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Armor pieces: no vanilla material " + spec + ": " + ex.Message); }
            // Failures land here without being thrown, and callers fall back to the set's own
            // material.
            if (m == null) Plugin.Log.LogWarning("Armor pieces: vanilla material " + spec + " not found");
            return Vanilla[spec] = m; // cache the miss too: retried drops stop warning
        }

        /// Mesh-paint wear draws with the bronze chest's material rather
        /// than the borrowed leather one.
        static Material MeshShaderSource()
        {
            // This material is tried before ShaderSource in VanillaMaterial. A missing prefab is
            // not cached, so it is looked up again next time.
            if (_meshShader != null) return _meshShader;
            var p = PrefabManager.Instance.GetPrefab("ArmorBronzeChest");
            if (p == null) return null;
            foreach (var sk in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (sk.sharedMaterial != null) return _meshShader = sk.sharedMaterial;
            return null;
        }

        /// A box mesh of the given size centred at the pivot.
        public static Mesh Box(Vector3 size)
        {
            // The size is used as the cache key. A cached entry that has since been destroyed
            // counts as a miss and is rebuilt.
            string ck = size.ToString();
            if (Boxes.TryGetValue(ck, out var cached) && cached != null) return cached;
            var v = new Vector3[24];
            var n = new Vector3[24];
            var t = new int[36];
            // Half extents: a face centre sits at normal scaled by h, and its corners lie ±u and
            // ±w half extents from it.
            Vector3 h = size / 2f;
            int vi = 0, ti = 0;
            // Each face adds 4 vertices and 2 triangles. Six faces fill exactly 24 vertices and 36
            // indices, and unshared corners let every face keep a flat normal.
            void Face(Vector3 normal, Vector3 u, Vector3 w)
            {
                int s = vi;
                Vector3 c = Vector3.Scale(normal, h);
                v[vi++] = c - Vector3.Scale(u, h) - Vector3.Scale(w, h);
                v[vi++] = c + Vector3.Scale(u, h) - Vector3.Scale(w, h);
                v[vi++] = c + Vector3.Scale(u, h) + Vector3.Scale(w, h);
                v[vi++] = c - Vector3.Scale(u, h) + Vector3.Scale(w, h);
                for (int i = 0; i < 4; i++) n[s + i] = normal;
                t[ti++] = s; t[ti++] = s + 2; t[ti++] = s + 1;
                t[ti++] = s; t[ti++] = s + 3; t[ti++] = s + 2;
            }
            Face(Vector3.up, Vector3.right, Vector3.forward);
            Face(Vector3.down, Vector3.right, Vector3.back);
            Face(Vector3.right, Vector3.forward, Vector3.up);
            Face(Vector3.left, Vector3.back, Vector3.up);
            Face(Vector3.forward, Vector3.left, Vector3.up);
            Face(Vector3.back, Vector3.right, Vector3.up);
            var mesh = new Mesh { name = "MMO_PieceBox" };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetTriangles(t, 0);
            // All UVs are zero and all vertex colours white, so a textured material samples one
            // texel across the whole box.
            mesh.SetUVs(0, new List<Vector2>(new Vector2[24]));
            mesh.SetColors(Enumerable.Repeat(Color.white, 24).ToList());
            mesh.RecalculateBounds();
            return Boxes[ck] = mesh;
        }

        /// Inventory icon: the set's own chest icon (borrowed like the model),
        /// else a drawn silhouette.
        public static Sprite Placeholder(ArmorPieces.Def d)
        {
            // The set's material chooses which vanilla chest icon to borrow. Any material not
            // listed falls back to the rags chest.
            string src = d.Material == "Leather" ? "ArmorLeatherChest"
                : d.Material == "Bronze" ? "ArmorBronzeChest"
                : d.Material == "Troll" ? "ArmorTrollLeatherChest"
                : (d.Material == "Iron" || d.Material == "IronPlate" || d.Material == "SilverPlate") ? "ArmorIronChest"
                : d.Material == "Silver" ? "ArmorWolfChest"
                : d.Material == "Frostfur" ? "ArmorFenringChest"
                : (d.Material == "Root" || d.Material == "Bog") ? "ArmorRootChest" : "ArmorRagsChest";
            var probe = PrefabManager.Instance.GetPrefab(src);
            var borrowed = probe != null ? probe.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_icons : null;
            // The borrowed icon is used only when the prefab, its ItemDrop and a non-null first
            // icon all exist. Otherwise a 64×64 silhouette is drawn.
            if (borrowed != null && borrowed.Length > 0 && borrowed[0] != null) return borrowed[0];

            var px = new Color[64 * 64];
            Color c = WeightColor(d.Weight);
            // The rim colour is the fill darkened to 55% and forced opaque.
            Color edge = c * 0.55f; edge.a = 1f;
            // default silhouette: a wide oval
            bool handIcon = d.Slot == PieceSlot.Hands;
            bool feetIcon = d.Slot == PieceSlot.Feet;
            // Pixels are written row by row at index y*64+x. Unity puts row 0 at the bottom, so
            // larger y is higher in the icon.
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                bool inside;
                if (feetIcon)
                    inside = (x > 18 && x < 34 && y > 10 && y < 46)
                        || (x > 18 && x < 50 && y > 10 && y < 24);
                else if (handIcon)
                    inside = (x > 16 && x < 48 && y > 8 && y < 36)
                        || (x > 14 && x < 20 && y > 24 && y < 44)
                        || (x > 24 && x < 46 && y >= 36 && y < 54);
                else if (d.Slot == PieceSlot.Wrists)
                    inside = x > 14 && x < 50 && y > 22 && y < 44;
                else
                    inside = Mathf.Pow((x - 32f) / 26f, 2) + Mathf.Pow((y - 36f) / 14f, 2) < 1f;
                // A rim pixel is an inside pixel near the outer columns and rows, or farther than
                // sqrt(600), about 24.5, from (32,36). The oval point (57,36) is inside but has
                // x>48, so it is drawn as rim.
                bool rim = inside && (x < 20 || y < 12 || y > 44 || x > 48 ||
                    (x - 32) * (x - 32) + (y - 36) * (y - 36) > 600);
                px[y * 64 + x] = inside ? (rim ? edge : c) : Color.clear;
            }
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = d.Prefab + "_icon" };
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels(px);
            // Applying with makeNoLongerReadable frees the CPU copy of the pixels. The hide flag
            // keeps the texture from being unloaded while unused.
            tex.Apply(false, true);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
        }

        /// The ground drop: the set's left and right meshes, or a stand-in
        /// box per side, fitted to their bounds. Returns false headless or
        /// without a material.
        public static bool DressGround(GameObject itemPrefab, ArmorPieces.Def d, Color? tint = null)
        {
            // The first material found on the prefab's renderers becomes the fallback shader
            // source for MaterialFor.
            if (Headless.Is || itemPrefab == null || d == null) return false;
            Material source = null;
            foreach (var r in itemPrefab.GetComponentsInChildren<Renderer>(true))
                if (source == null && r.sharedMaterial != null) source = r.sharedMaterial;
            // All of the prefab's own renderers and lights are switched off, so only the generated
            // model shows.
            foreach (var r in itemPrefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var l in itemPrefab.GetComponentsInChildren<Light>(true)) l.enabled = false;

            // The left material is required, while a missing right material reuses the left one.
            var left = MaterialFor(d, d.Prefab, KeyL(d.Art), source);
            if (left == null) return false;
            var right = MaterialFor(d, d.Prefab, KeyR(d.Art), source);
            bool real = HasModel(d);
            // Without real meshes both sides share one box, sized by slot: feet, hands, or a small
            // default.
            var mL = real ? ItemModels.MeshOf(d.Set, KeyL(d.Art))
                : Box(d.Slot == PieceSlot.Feet ? new Vector3(0.10f, 0.14f, 0.26f)
                    : d.Slot == PieceSlot.Hands ? new Vector3(0.18f, 0.08f, 0.20f)
                    : new Vector3(0.09f, 0.05f, 0.12f));
            var mR = real ? ItemModels.MeshOf(d.Set, KeyR(d.Art)) : mL;
            var holder = new GameObject("MMO_Model");
            holder.transform.SetParent(itemPrefab.transform, false);
            var ps = itemPrefab.transform.lossyScale;
            // This undoes the prefab's world scale, so the children below are sized in world
            // units. The 0.001 floor avoids dividing by zero.
            holder.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, ps.x),
                1f / Mathf.Max(0.001f, ps.y), 1f / Mathf.Max(0.001f, ps.z));

            // Stored meshes other than hands are turned -90° about x and scaled by 100. Hands and
            // boxes stay unrotated at scale 1.
            bool ls = d.Slot != PieceSlot.Hands && real;
            var rot = ls ? Quaternion.Euler(-90f, 0f, 0f) : Quaternion.identity;
            float scale = ls ? 100f : 1f;
            var bl = Placed(mL.bounds, rot, scale);
            var br = Placed(mR.bounds, rot, scale);
            // The half gap between the pieces is 0.6 of the wider piece, at least 0.05. Widths 0.2
            // and 0.3 give w = 0.18, so the pieces sit at x = -0.18 and x = +0.18.
            float w = Mathf.Max(0.05f, Mathf.Max(bl.size.x, br.size.x) * 0.6f);
            // The offset centres each piece on its side in x and z and puts its lowest point on
            // the holder's plane.
            Add(holder.transform, "L", mL, left, new Vector3(-w, 0f, 0f) - new Vector3(bl.center.x, bl.min.y, bl.center.z), rot, scale);
            Add(holder.transform, "R", mR, right ?? left, new Vector3(w, 0f, 0f) - new Vector3(br.center.x, br.min.y, br.center.z), rot, scale);
            holder.transform.localPosition = new Vector3(0f, ls ? 0.01f : 0.05f, 0f);
            return true;
        }

        /// <summary>
        /// All eight corners of the mesh bounds are rotated and scaled, and the result is the
        /// axis-aligned box around them. Starting from a zero-size box at the min corner makes the
        /// first Encapsulate exact.
        /// </summary>
        static Bounds Placed(Bounds mb, Quaternion rot, float scale)
        {
            var b = new Bounds(rot * mb.min * scale, Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(rot * new Vector3(
                    (i & 1) == 0 ? mb.min.x : mb.max.x,
                    (i & 2) == 0 ? mb.min.y : mb.max.y,
                    (i & 4) == 0 ? mb.min.z : mb.max.z) * scale);
            return b;
        }

        /// <summary>
        /// Each half is a child under the holder that renders the mesh with one material per
        /// sub-mesh from MaterialsOf.
        /// </summary>
        static void Add(Transform parent, string name, Mesh mesh, Material mat, Vector3 at, Quaternion rot, float scale)
        {
            var go = new GameObject("MMO_Piece_" + name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localRotation = rot;
            go.transform.localScale = Vector3.one * scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = MaterialsOf(mesh, mat);
        }
    }
}
