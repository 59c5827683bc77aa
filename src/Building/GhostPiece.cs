/*
 * Shows a networked planned piece to the player who owns the plan as a see-through copy of its
 * prefab, tinted by what holds it up. Start reports the view to GhostBuildServer on the server and
 * then calls Show. Show resolves the prefab from the ZDO's "mmo_ghost_piece" int, builds the copy
 * and adds the ghost to the static Mine list. Build fills three lists that stay aligned: part
 * renderers, their trigger boxes and one texture per submesh slot. CheckSupport tests the space
 * around each box and calls Paint only when the result changes.
 */
using System.Collections.Generic;
using ValheimMMO.Core;
using UnityEngine;

namespace ValheimMMO.Building
{
    /// <summary>
    /// A planned building piece shown to the player who owns the plan. The ghost
    /// copies the visual meshes of the piece's prefab and draws them in one
    /// transparent material. The tint shows what holds the piece up.
    /// </summary>
    public class GhostPiece : MonoBehaviour
    {
        /// <summary>
        /// Made once by GhostMaterial and shared by every ghost; each part is tinted through a
        /// property block rather than by its own material copy.
        /// </summary>
        private static Material _material;
        public float NextCheck;

        /// <summary>
        /// Stays null until Build runs, and Paint does nothing while it is null.
        /// </summary>
        private MaterialPropertyBlock _block;

        /// <summary>The layers that count as solid support.</summary>
        private static int _solidMask;
        public ZNetView View { get; private set; }

        /// <summary>The prefab the server makes this piece from.</summary>
        public GameObject PiecePrefab { get; private set; }
        /// <summary>
        /// Looks up the Piece component on every access and is null while the prefab is unknown.
        /// </summary>
        public Piece PieceDef => PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
        /// <summary>Whether a solid thing holds one of the ghost's parts up.</summary>
        public Hold Support { get; private set; }
        /// <summary>
        /// The ghost layer.
        /// </summary>
        public static int GhostLayer
        {
            get
            {
                // -1 marks the layer as not looked up yet; the name lookup runs on the first read
                // and is cached after that.
                if (_ghostLayer < 0) _ghostLayer = LayerMask.NameToLayer("ghost");
                return _ghostLayer;
            }
        }

        private void Start()
        {
            View = GetComponent<ZNetView>();
            // Without a valid view there is no ZDO to read the plan from, so the ghost stays
            // empty.
            if (View == null || !View.IsValid()) return;
            if (ZNet.instance != null && ZNet.instance.IsServer()) GhostBuildServer.Met(View);
            Show();
        }

        public void Show()
        {
            // Show can be called more than once; the Mine check keeps a ghost from being built or
            // listed twice, and headless instances never build visuals.
            if (Mine.Contains(this) || View == null || !View.IsValid() || Headless.Is) return;
            if (!GhostBuildClient.IsMine(View.GetZDO())) return;
            // The ZDO stores the prefab as an int that ZNetScene resolves; an unknown value leaves
            // PiecePrefab null and Show stops.
            PiecePrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(View.GetZDO().GetInt("mmo_ghost_piece", 0)) : null;
            if (PiecePrefab == null) return;
            Build();
            Mine.Add(this);
            NextCheck = 0f;
        }

        private void OnDestroy()
        {
            // List.Remove does nothing for a ghost that was never added, so this is harmless for
            // ghosts that Show skipped.
            Mine.Remove(this);
        }

        /// <summary>
        /// Null when the view is missing or no longer valid.
        /// </summary>
        public ZDO Zdo => View != null && View.IsValid() ? View.GetZDO() : null;

        private static Material GhostMaterial()
        {
            if (_material != null) return _material;
            // Falls back to a second built-in shader when the first is not found. A render queue
            // of 3100 is past Unity's usual transparent queue of 3000, so ghosts draw after
            // ordinary transparent geometry.
            _material = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended"))
            {
                name = "MMO_GhostPiece",
                renderQueue = 3100,
            };
            return _material;
        }

        /// <summary>
        /// Copies the piece's own visible geometry into this ghost.
        /// </summary>
        private void Build()
        {
            Transform prefabTrans = PiecePrefab.transform;
            // Renderers of every LOD but the first are skipped.
            var fine = new HashSet<Renderer>();
            // A renderer listed in LOD 1 or later is left out even if LOD 0 also lists it, while
            // renderers outside any LOD group are kept.
            foreach (LODGroup g in PiecePrefab.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = g.GetLODs();
                for (int i = 1; i < lods.Length; i++)
                {
                    foreach (Renderer r in lods[i].renderers)
                        if (r != null) fine.Add(r);
                }
            }
            int layer = GhostLayer;
            Material mat = GhostMaterial();
            foreach (MeshRenderer src in PiecePrefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (fine.Contains(src)) continue;
                // Disabled renderers and renderers under an inactive object below the prefab root
                // are not copied.
                if (!src.enabled || !ActiveUnder(src.transform, prefabTrans)) continue;
                MeshFilter f = src.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) continue;

                var go = new GameObject("ghost_part");
                go.layer = layer;
                go.transform.SetParent(transform, false);
                Transform t = src.transform;
                // Position and rotation are taken relative to the prefab root, so the part sits
                // where it would on the built piece. Scale is the ratio of world scales: a child
                // at 4 under a root at 2 gets local scale 2, and Max keeps a zero root scale from
                // dividing by zero.
                go.transform.localPosition = prefabTrans.InverseTransformPoint(t.position);
                go.transform.localRotation = Quaternion.Inverse(prefabTrans.rotation) * t.rotation;
                Vector3 ps = prefabTrans.lossyScale;
                Vector3 cs = t.lossyScale;
                go.transform.localScale = new Vector3(cs.x / Mathf.Max(0.0001f, ps.x),
                    cs.y / Mathf.Max(0.0001f, ps.y), cs.z / Mathf.Max(0.0001f, ps.z));
                go.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                // One ghost material per submesh.
                int subs = Mathf.Max(1, f.sharedMesh.subMeshCount);
                var mats = new Material[subs];
                for (int i = 0; i < subs; i++) mats[i] = mat;
                mr.sharedMaterials = mats;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // The submesh's own texture, kept in the same order Paint walks the submeshes.
                Material[] own = src.sharedMaterials;
                // Slots past the source's material count, and materials without _MainTex, store
                // null so the list stays aligned with Paint's slots; parts with 2 and 1 submeshes
                // fill slots 0, 1 and 2.
                for (int i = 0; i < subs; i++)
                {
                    Material m = i < own.Length ? own[i] : null;
                    _textures.Add(m != null && m.HasProperty(MainTexId) ? m.mainTexture : null);
                }
                _renderers.Add(mr);
                // The box matches the mesh bounds in the part's local space and is a trigger, so
                // it blocks nothing; CheckSupport uses it as the volume to test.
                var box = go.AddComponent<BoxCollider>();
                box.center = f.sharedMesh.bounds.center;
                box.size = f.sharedMesh.bounds.size;
                box.isTrigger = true;
                _boxes.Add(box);
            }
            // The piece's snap points are copied as inactive children of the ghost.
            for (int i = 0; i < prefabTrans.childCount; i++)
            {
                Transform c = prefabTrans.GetChild(i);
                // Only direct children of the prefab root are checked for the tag.
                if (!c.CompareTag("snappoint")) continue;
                var p = new GameObject(c.name);
                p.tag = "snappoint";
                p.layer = layer;
                p.transform.SetParent(transform, false);
                p.transform.localPosition = c.localPosition;
                p.transform.localRotation = c.localRotation;
                p.SetActive(false);
                Snaps.Add(p.transform);
            }
            // Creating the block here lets Paint run; this first Paint uses the Unknown tint
            // because no check has run yet.
            _block = new MaterialPropertyBlock();
            Paint();
        }

        private static bool ActiveUnder(Transform t, Transform root)
        {
            // Walks from t up to root but does not include it, so root's own active state is never
            // checked.
            for (; t != null && t != root; t = t.parent)
            {
                if (!t.gameObject.activeSelf) return false;
            }
            return true;
        }

        private static Color ColorOf(Hold h)
        {
            switch (h)
            {
                case Hold.Ground:
                    return new Color(0.45f, 1f, 0.55f, 0.42f);
                case Hold.Ghosts:
                    return new Color(1f, 0.78f, 0.3f, 0.42f);
                case Hold.Nothing:
                    return new Color(1f, 0.35f, 0.3f, 0.42f);
                default:
                    return new Color(0.6f, 0.85f, 1f, 0.38f);
            }
        }

        /// <summary>
        /// The slot counter runs across all renderers in the order Build appended their textures;
        /// each slot gets the support color and, when one was stored, its source texture.
        /// </summary>
        private void Paint()
        {
            if (_block == null) return;
            Color color = ColorOf(Support);
            int slot = 0;
            foreach (Renderer r in _renderers)
            {
                if (r == null) continue;
                int count = r.sharedMaterials.Length;
                for (int i = 0; i < count; i++, slot++)
                {
                    _block.Clear();
                    _block.SetColor(ColorId, color);
                    Texture tex = slot < _textures.Count ? _textures[slot] : null;
                    if (tex != null) _block.SetTexture(MainTexId, tex);
                    r.SetPropertyBlock(_block, i);
                }
            }
        }

        /// <summary>
        /// Ground wins over Ghosts: a box touching something solid ends the search at once, while a
        /// ghost contact only records Ghosts and lets later boxes still find something solid. With
        /// no contact at all the result is Nothing.
        /// </summary>
        public void CheckSupport()
        {
            if (_solidMask == 0)
                _solidMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
            Hold found = Hold.Nothing;
            foreach (BoxCollider box in _boxes)
            {
                if (box == null) continue;
                Transform t = box.transform;
                Vector3 half = Vector3.Scale(box.size * 0.5f, t.lossyScale);
                // Abs undoes negative scale, and the 0.06 padding lets a part resting flush on a
                // surface count as touching; a 2 unit box at scale 1 is tested with half extents
                // of 1.06.
                half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z)) + Vector3.one * 0.06f;
                Vector3 mid = t.TransformPoint(box.center);
                // Triggers are ignored here, so ghost boxes never count as solid; Hits holds at
                // most 32 colliders per query.
                int n = Physics.OverlapBoxNonAlloc(mid, half, Hits, t.rotation, _solidMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider hit = Hits[i];
                    // Colliders on rigidbodies and the local player's placement preview do not
                    // count as support.
                    if (hit == null || hit.attachedRigidbody != null) continue;
                    if (Player.IsPlacementGhost(hit.transform.root.gameObject)) continue;
                    found = Hold.Ground;
                    break;
                }
                if (found == Hold.Ground) break;
                // This query includes triggers because ghost part boxes are triggers; the ghost's
                // own boxes are skipped by the other != this test.
                n = Physics.OverlapBoxNonAlloc(mid, half, Hits, t.rotation, 1 << GhostLayer, QueryTriggerInteraction.Collide);
                for (int i = 0; i < n; i++)
                {
                    GhostPiece other = Hits[i] != null ? Hits[i].GetComponentInParent<GhostPiece>() : null;
                    if (other != null && other != this)
                    {
                        found = Hold.Ghosts;
                        break;
                    }
                }
            }
            if (found != Support)
            {
                Support = found;
                Paint();
            }
        }

        public Vector3 Center
        {
            get
            {
                // With no parts the ghost's own position is used.
                if (_renderers.Count == 0) return transform.position;
                // Starts from the first part's bounds and grows to cover every part, so the result
                // is the center of their combined world box.
                Bounds bounds = _renderers[0].bounds;
                foreach (Renderer r in _renderers)
                {
                    if (r != null) bounds.Encapsulate(r.bounds);
                }
                return bounds.center;
            }
        }

        public readonly List<Transform> Snaps = new List<Transform>();
        private readonly List<BoxCollider> _boxes = new List<BoxCollider>();
        private readonly List<Renderer> _renderers = new List<Renderer>();
        private readonly List<Texture> _textures = new List<Texture>();
        /// <summary>
        /// Holds the ghosts built by Show; Show adds them and OnDestroy removes them.
        /// </summary>
        public static readonly List<GhostPiece> Mine = new List<GhostPiece>();
        private static int _ghostLayer = -1;
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        /// <summary>
        /// One buffer shared by every ghost's overlap queries.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[32];

        public enum Hold
        {
            /// <summary>
            /// The value before any CheckSupport has run.
            /// </summary>
            Unknown,
            Ground,      // something solid holds it
            Ghosts,      // nothing solid, only other ghosts
            Nothing,     // nothing holds it
        }
    }
}
