using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimMMO.World
{
    // Spirits look different. The local player's own spirit wears the Ghost prefab's material on its body with no shadow, and other players' spirits are hidden.
    // Everything is put back once the player is no longer a spirit.
    public static class SpiritLook
    {
        private const string GhostPrefab = "Ghost";
        // A copy of the Ghost prefab's material, made once.
        private static Material _ghost;
        /// <summary>
        /// Remembers a failed lookup, so it is not retried and the warning is logged once.
        /// </summary>
        private static bool _noGhost;

        // What was changed on one spirit's renderers, to put back later.
        private sealed class Kept
        {
            public readonly Dictionary<Renderer, Material[]> Materials = new Dictionary<Renderer, Material[]>();
            public readonly Dictionary<Renderer, ShadowCastingMode> Shadows = new Dictionary<Renderer, ShadowCastingMode>();
            public readonly HashSet<Renderer> Hidden = new HashSet<Renderer>();
            public bool Ghosted;
        }
        private static readonly Dictionary<Player, Kept> State = new Dictionary<Player, Kept>();
        private static float _next;
        private static readonly List<Player> Gone = new List<Player>();

        public static bool Shown(Player p)
        {
            return p != null && State.TryGetValue(p, out Kept k) && (k.Ghosted || k.Hidden.Count > 0);
        }

        // Spirits of other players, which the local player does not see; the local player's own spirit is kept.
        public static bool HiddenSpirit(Character c)
        {
            return c is Player p && p != Player.m_localPlayer && SpiritRules.IsSpirit(p);
        }

        // Four times a second: the local spirit is ghosted, other spirits are hidden, and players who stopped being spirits get their look back.
        public static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.25f;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                bool spirit = SpiritRules.IsSpirit(p);
                bool local = p == Player.m_localPlayer;
                if (!spirit)
                {
                    if (State.TryGetValue(p, out Kept gone)) { Restore(gone); State.Remove(p); }
                    continue;
                }
                if (!State.TryGetValue(p, out Kept k)) State[p] = k = new Kept();
                if (local) Ghost(p, k);
                else Hide(p, k);
            }
            // Records of destroyed players are dropped.
            Gone.Clear();
            // Destroyed players compare equal to null; they are collected first because the
            // dictionary cannot change while being walked.
            foreach (Player p in State.Keys) if (p == null) Gone.Add(p);
            foreach (Player p in Gone) State.Remove(p);
        }

        private static Material GhostMaterial()
        {
            // Without a scene this returns null without setting _noGhost, so a later tick tries
            // again.
            if (_ghost != null || _noGhost || ZNetScene.instance == null) return _ghost;
            GameObject prefab = ZNetScene.instance.GetPrefab(GhostPrefab);
            Renderer src = prefab != null
                ? (Renderer)prefab.GetComponentInChildren<SkinnedMeshRenderer>(true) ?? prefab.GetComponentInChildren<MeshRenderer>(true)
                : null;
            if (src == null || src.sharedMaterial == null)
            {
                _noGhost = true;
                Plugin.Log.LogWarning("Spirits: no Ghost material found; your spirit keeps its normal look");
                return null;
            }
            // A copy, so the prefab's own material is left as it is.
            _ghost = new Material(src.sharedMaterial) { name = "ValheimMMO_SpiritGhost" };
            return _ghost;
        }

        // The player's renderers under Visual, or under the player, without particle systems.
        private static IEnumerable<Renderer> Body(Player p)
        {
            Transform visual = p.transform.Find("Visual") ?? p.transform;
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                yield return r;
            }
        }

        private static void Ghost(Player p, Kept k)
        {
            Material ghost = GhostMaterial();
            if (ghost == null) return;
            foreach (Renderer r in Body(p))
            {
                // Skipped so the saved materials stay the originals; renderers that appear later
                // are still ghosted on the next tick.
                if (k.Materials.ContainsKey(r)) continue;
                Material[] kept = r.sharedMaterials;
                k.Materials[r] = kept;
                k.Shadows[r] = r.shadowCastingMode;
                // One ghost slot per original slot keeps the material count the same.
                Material[] as_ghost = new Material[kept.Length];
                for (int i = 0; i < as_ghost.Length; i++) as_ghost[i] = ghost;
                r.sharedMaterials = as_ghost;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
            k.Ghosted = true;
        }

        private static void Hide(Player p, Kept k)
        {
            foreach (Renderer r in Body(p))
            {
                // Renderers already off are not recorded, so Restore never turns on one that was
                // off before.
                if (!r.enabled || k.Hidden.Contains(r)) continue;
                r.enabled = false;
                k.Hidden.Add(r);
            }
        }

        private static void Restore(Kept k)
        {
            foreach (KeyValuePair<Renderer, Material[]> kv in k.Materials)
            {
                // Renderers destroyed in the meantime are skipped.
                if (kv.Key == null) continue;
                kv.Key.sharedMaterials = kv.Value;
                kv.Key.shadowCastingMode = k.Shadows[kv.Key];
            }
            foreach (Renderer r in k.Hidden) if (r != null) r.enabled = true;
            k.Materials.Clear();
            k.Shadows.Clear();
            k.Hidden.Clear();
            k.Ghosted = false;
        }
    }
}
