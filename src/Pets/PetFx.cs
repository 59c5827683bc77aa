/*
 * Plays taming and feeding effects locally, at a position the server sends. Play takes its effect
 * lists from the Tameable on the first of four stock creature prefabs found, and caches it.
 * Effects more than 80 m from the camera are skipped. Spawn instantiates each enabled,
 * non-networked effect prefab and destroys it after 8 s. "tamed" adds a spawn puff on top of the
 * tamed and pet effects.
 */
using UnityEngine;

namespace ValheimMMO.Pets
{
    /// <summary>
    /// The sound and bubbles of a pet being fed or tamed. The client plays a tameable
    /// creature's own effects at the position the server names.
    /// </summary>
    public static class PetFx
    {
        private static Tameable _source;
        private static Tameable Source
        {
            get
            {
                // A null result is not cached, so lookups retry until a prefab with a Tameable is
                // found. Without ZNetScene this returns null.
                if (_source != null || ZNetScene.instance == null) return _source;
                foreach (string prefab in new[] { "Boar", "Wolf", "Lox", "Hen" })
                {
                    GameObject go = ZNetScene.instance.GetPrefab(prefab);
                    _source = go != null ? go.GetComponent<Tameable>() : null;
                    if (_source != null) break;
                }
                return _source;
            }
        }

        public static void Play(string kind, Vector3 pos)
        {
            Camera cam = Utils.GetMainCamera();
            // Comparing squared distance with 80 × 80 = 6400 skips effects farther than 80 m
            // without a square root. Unknown kinds do nothing.
            if (cam == null || (cam.transform.position - pos).sqrMagnitude > 80f * 80f || Source == null) return;
            if (kind == "soothe") Spawn(Source.m_sootheEffect, pos);
            else if (kind == "tamed")
            {
                Spawn(Source.m_tamedEffect, pos);
                Spawn(Source.m_petEffect, pos);
                // the spawn puff the server did not send
                GameObject puff = ZNetScene.instance.GetPrefab("vfx_spawn_small") ?? ZNetScene.instance.GetPrefab("vfx_spawn");
                // A puff is spawned only when it has no ZNetView, which keeps it local to this
                // client.
                if (puff != null && puff.GetComponent<ZNetView>() == null)
                    Object.Destroy(Object.Instantiate(puff, pos, Quaternion.identity), 8f);
            }
        }

        private static void Spawn(EffectList list, Vector3 pos)
        {
            if (list?.m_effectPrefabs == null) return;
            foreach (EffectList.EffectData e in list.m_effectPrefabs)
            {
                // Disabled and networked effect prefabs are skipped, so each spawned copy exists
                // only on this client until it is destroyed after 8 s.
                if (e == null || !e.m_enabled || e.m_prefab == null || e.m_prefab.GetComponent<ZNetView>() != null) continue;
                Object.Destroy(Object.Instantiate(e.m_prefab, pos, Quaternion.identity), 8f);
            }
        }
    }
}
