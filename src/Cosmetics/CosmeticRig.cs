using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Cosmetics;

/// <summary>
/// A player's cosmetics, owned by the player: the same component hangs off every player this client
/// sees, and builds, updates and destroys the cosmetics that player should be wearing.
/// </summary>
// Runs late, after the other scripts have moved the character this frame.
[DefaultExecutionOrder(30000)]
public class CosmeticRig : MonoBehaviour
{
    /// <summary>
    /// Built once. Each read goes straight to the private m_visual field.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, GameObject> VisualField = AccessTools.FieldRefAccess<Character, GameObject>("m_visual");

    /// <summary>The character whose visual this is.</summary>
    public Player Player { get; private set; }

    /// <summary>Every attached cosmetic, by id.</summary>
    private readonly Dictionary<string, CosmeticPart> _parts = new Dictionary<string, CosmeticPart>();

    /// <summary>Id -> time before which a cosmetic that couldn't be built isn't tried again.</summary>
    private readonly Dictionary<string, float> _failedUntil = new Dictionary<string, float>();
    private string _want = "";

    private void Awake()
    {
        Player = GetComponent<Player>();
        _vis = GetComponent<VisEquipment>();
    }

    private VisEquipment _vis;
    private Transform _spine;

    /// <summary>The model everything is parented under: the part that always exists, unlike the equipment anchors.</summary>
    public Transform VisualRoot
    {
        get
        {
            GameObject v = Player != null ? VisualField(Player) : null;
            // Without a visual, cosmetics hang off the player object itself.
            return v != null ? v.transform : transform;
        }
    }

    /// <summary>Spine2, where the backpack hangs: the back shield's parent, or found by name.</summary>
    public Transform Spine
    {
        get
        {
            // A destroyed spine also compares null, so it is found again after the model is
            // rebuilt.
            if (_spine == null)
            {
                _spine = _vis != null && _vis.m_backShield != null ? _vis.m_backShield.parent : null;
                if (_spine == null)
                {
                    _spine = VisualRoot.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Spine2");
                }
            }

            return _spine;
        }
    }

    /// <summary>The layer of the body, so particles render where gear does.</summary>
    public int BodyLayer
        => _vis != null && _vis.m_bodyModel != null ? _vis.m_bodyModel.gameObject.layer : gameObject.layer;

    /// <summary>How big things should be on this rig: the visual's scale.</summary>
    public float Scale => VisualRoot.lossyScale.x;

    /// <summary>
    /// Brings the attached cosmetics to exactly ids (catalogue ids), building and destroying as
    /// needed. Already-running effects that stay wanted are left alone.
    /// </summary>
    public void Want(string[] ids)
    {
        // The key depends on order: "a,b" and "b,a" differ, but the pass below leaves parts that
        // are already built alone.
        string key = string.Join(",", ids);
        // While any failure is pending, the early return is skipped, so a failed id is retried
        // once its wait has run out even if the list hasn't changed.
        if (key == _want && _failedUntil.Count == 0)
        {
            return;
        }

        _want = key;
        // Taken off.
        foreach (string id in _parts.Keys.Where(k => !ids.Contains(k)).ToList())
        {
            _parts[id].Destroy();
            _parts.Remove(id);
        }

        foreach (string id in ids)
        {
            if (_parts.ContainsKey(id) || (_failedUntil.TryGetValue(id, out float until) && Time.time < until))
            {
                continue;
            }

            CosmeticDef def = CosmeticCatalog.GetForRig(id);
            if (def == null)
            {
                // Ids the catalogue doesn't know are skipped and not recorded as failures.
                continue;
            }

            CosmeticPart part = CosmeticPart.For(def);
            bool ok;
            // One cosmetic that throws while building mustn't stop the others from being built.
            try
            {
                ok = part.Build(this);
            }
            catch (Exception e)
            {
                part.Error = e.Message;
                ok = false;
            }

            if (!ok)
            {
                Plugin.Log.LogWarning("Cosmetics: could not build " + id + " on " + Player?.GetPlayerName() + ": " + part.Error);
                // Tears down whatever the failed build had already made.
                part.Destroy();
                // A failure at time 100 is not tried again before 130.
                _failedUntil[id] = Time.time + 30f;
            }
            else
            {
                _failedUntil.Remove(id);
                _parts[id] = part;
            }
        }

        // Waits for ids no longer wanted are dropped, so the early return can apply again.
        foreach (string id in _failedUntil.Keys.Where(k => !ids.Contains(k)).ToList())
        {
            _failedUntil.Remove(id);
        }
    }

    /// <summary>Throws everything away and wears again: after a settings change that alters builds.</summary>
    public void Rebuild()
    {
        foreach (CosmeticPart p in _parts.Values)
        {
            p.Destroy();
        }

        _parts.Clear();
        _failedUntil.Clear();
        string[] ids = CosmeticCatalog.Split(_want);
        // Cleared so that Want doesn't return early on the same key.
        _want = "";
        Want(ids);
    }

    // After the animator has written this frame's pose.
    private void LateUpdate()
    {
        if (_parts.Count == 0 || Player == null)
        {
            return;
        }

        // Whether the rig is within draw distance of the camera.
        Camera cam = Utils.GetMainCamera();
        // With no camera, everything counts as near. Comparing squares skips a square root: the
        // default 60 m becomes 3600.
        bool near = cam == null || (cam.transform.position - transform.position).sqrMagnitude <= CosmeticsClient.DrawDistance.Value * CosmeticsClient.DrawDistance.Value;
        foreach (CosmeticPart p in _parts.Values)
        {
            try
            {
                p.LateTick(this, near);
            }
            catch (Exception e)
            {
                // Logged once, and kept on the part rather than shouted every frame.
                if (p.Error == null)
                {
                    Plugin.Log.LogWarning("Cosmetics: " + p.Def.Id + " on " + Player.GetPlayerName() + ": " + e.Message);
                }

                p.Error = e.Message;
            }
        }
    }

    private void OnDestroy()
    {
        foreach (CosmeticPart p in _parts.Values)
        {
            p.Destroy();
        }

        _parts.Clear();
    }

    /// <summary>For the console: what's built on this rig and how much it costs right now.</summary>
    public object[] Describe()
    {
        // Renderers and particles count only active objects, while colliders and lights also count
        // inactive ones.
        return _parts.Values.Select(p => (object)new
        {
            id = p.Def.Id,
            kind = p.Def.Kind.ToString(),
            error = p.Error,
            built = p.Root != null && p.Root.activeInHierarchy,
            renderers = p.Root == null ? 0 : p.Root.GetComponentsInChildren<Renderer>(false).Count(r => r.enabled),
            particles = p.Root == null ? 0 : p.Root.GetComponentsInChildren<ParticleSystem>(false).Sum(s => s.particleCount),
            colliders = p.Root == null ? 0 : p.Root.GetComponentsInChildren<Collider>(true).Length,
            lights = p.Root == null ? 0 : p.Root.GetComponentsInChildren<Light>(true).Length,
            position = p.Root == null ? null : new[] { p.Root.transform.position.x, p.Root.transform.position.y, p.Root.transform.position.z },
            info = p.Info(),
        }).ToArray();
    }
}
