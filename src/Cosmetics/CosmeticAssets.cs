using System.Linq;
using UnityEngine;

namespace ValheimMMO.Cosmetics;

/// <summary>Materials are borrowed from the game's own.</summary>
public static class CosmeticAssets
{
    /// <summary>
    /// Unity's null check also treats a destroyed material as null, so the lookup runs again after
    /// one is unloaded.
    /// </summary>
    private static Material _sparkle;
    private static Material _feather;

    /// <summary>The first particle material found on one of a few item prefabs.</summary>
    public static Material Sparkle
    {
        get
        {
            // A lookup that finds nothing isn't cached, so this keeps searching on each call until
            // a donor has loaded, for example before ObjectDB exists.
            if (_sparkle != null)
            {
                return _sparkle;
            }

            // Donors are tried in this order, and the first renderer with a material wins.
            foreach (string donor in new[] { "Coins", "Feathers", "Amber", "Ruby", "Wood" })
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(donor) : null;
                ParticleSystemRenderer r = prefab != null
                    ? prefab.GetComponentsInChildren<ParticleSystemRenderer>(true).FirstOrDefault(x => x.sharedMaterial != null)
                    : null;
                if (r != null)
                {
                    _sparkle = r.sharedMaterial;
                    break;
                }
            }
            return _sparkle;
        }
    }

    /// <summary>Raven feathers, for cloaks.</summary>
    public static Material Feather
    {
        get
        {
            if (_feather != null)
            {
                return _feather;
            }

            // The ravens' feather particles first; failing that, the feather material of the "Feathers" item.
            GameObject birds = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_raven_feathers") : null;
            ParticleSystemRenderer r = birds != null
                ? birds.GetComponentsInChildren<ParticleSystemRenderer>(true).FirstOrDefault(x => x.sharedMaterial != null)
                : null;
            if (r != null)
            {
                return _feather = r.sharedMaterial;
            }

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Feathers") : null;
            MeshRenderer mr = prefab != null
                ? prefab.GetComponentsInChildren<MeshRenderer>(true)
                    .FirstOrDefault(x => x.sharedMaterial != null && x.sharedMaterial.name.ToLowerInvariant().Contains("feather"))
                : null;
            Material m = mr != null ? mr.sharedMaterial : null;
            // A null stored here still fails the check above, so the next call looks again.
            _feather = m;
            return m;
        }
    }

    /// <summary>An empty cosmetic object, hidden until the rig decides it's for this player.</summary>
    public static GameObject NewChild(CosmeticRig rig, string id, Vector3 local)
    {
        GameObject go = new GameObject("ValheimMMO_Cosmetic_" + id);
        // Hidden before parenting, so it never shows on the model before the rig has placed it.
        go.SetActive(false);
        // worldPositionStays false: the position set below is local to the visual, not kept from
        // world space.
        go.transform.SetParent(rig.VisualRoot, false);
        go.transform.localPosition = local;
        // The model's own layer, so it is drawn where a body part is.
        go.layer = rig.BodyLayer;
        return go;
    }

    /// <summary>Soft in and out, so a burst doesn't pop.</summary>
    public static void FadeInOut(ParticleSystem ps)
    {
        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient grad = new Gradient();
        // Alpha goes from 0 at birth to full by 20% of lifetime, holds until 70%, and ends at 0. A
        // 2 s particle fades in over 0.4 s and fades out from 1.4 s.
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
        col.color = new ParticleSystem.MinMaxGradient(grad);
    }

    /// <summary>
    /// Draws the particles of <paramref name="go"/> as billboards with <paramref name="mat"/>,
    /// without shadows and no larger than <paramref name="maxSize"/>.
    /// </summary>
    public static void Render(GameObject go, Material mat, float maxSize)
    {
        // go must already carry a particle system, or r is null and the next line throws.
        ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = mat;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.maxParticleSize = maxSize;
    }

    /// <summary>
    /// A prefab taken from the scene is taken down to what draws it: scripts, rigidbodies,
    /// colliders and the like go; transforms, renderers, mesh filters and particle systems stay.
    /// </summary>
    public static void Strip(GameObject go)
    {
        // Three passes: scripts first, then everything else that goes, then rigidbodies, which
        // other components may still require.
        for (int pass = 0; pass < 3; pass++)
        {
            // Fetched again on each pass, so components destroyed by an earlier pass aren't
            // visited again.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                // c is null for a missing script, which has nothing to destroy.
                if (c == null || c is Transform || c is Renderer || c is MeshFilter || c is ParticleSystem)
                {
                    continue;
                }

                bool mono = c is MonoBehaviour;
                bool body = c is Rigidbody;
                // Pass 0 takes only MonoBehaviours, pass 1 only what is neither, pass 2 only
                // rigidbodies.
                if ((pass == 0 && !mono) || (pass == 1 && (mono || body)) || (pass == 2 && !body))
                {
                    continue;
                }

                // DestroyImmediate: the clone is inactive until placed, so unity defers a plain
                // Destroy until it has been.
                Object.DestroyImmediate(c);
            }
        }
    }

    /// <summary>Removes a particle system together with its renderer.</summary>
    public static void Kill(ParticleSystem ps)
    {
        // A renderer left behind would draw the empty system with our material and no particles.
        ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
        if (r != null)
        {
            Object.DestroyImmediate(r);
        }

        Object.DestroyImmediate(ps);
    }
}
