using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Automation;

/// <summary>
/// Floating arena high above the world for balance tests: a walled deck, a sweep
/// that clears creatures, item drops and ragdolls around the player, and an
/// optional guard that keeps the local player from dying.
/// </summary>
[HarmonyPatch]
public static class BalanceArena
{
    public const float Y = 1500f;
    public const float WallHeight = 14f;
    public const float SweepRadius = 45f;

    private static GameObject _root;
    private static float _nextSweep;
    public static bool Guard;
    public static int GuardSaves;
    public static int Swept;
    public static bool Active => _root != null;
    public static Vector3 Center { get; private set; }
    public static float Half { get; private set; } = 60f;

    /// <summary>
    /// Builds the arena at (x, z) with a half-size clamped to 20..200 m, replacing
    /// any arena built before, and returns its status.
    /// </summary>
    public static object Build(float x, float z, bool guard, float half = 60f)
    {
        // Only one arena exists at a time.
        Remove();
        Half = Mathf.Clamp(half, 20f, 200f);
        Center = new Vector3(x, Y, z);
        _root = new GameObject("ValheimMMO_BalanceArena");
        _root.transform.position = Center;

        float size = Half * 2f;
        // Deck: the visible floor; the walls are invisible colliders.
        Box("Floor", new Vector3(0f, -1f, 0f), new Vector3(size + 2f, 2f, size + 2f), visible: true);
        for (int i = 0; i < 4; i++)
        {
            bool ns = i < 2;
            float s = i % 2 == 0 ? 1f : -1f;
            // Walls are 1 m thick and centred at Half + 0.5, so their inner face sits on the deck
            // edge. With Half 60 that is ±60.5, and the 122 m floor reaches under them.
            Vector3 lp = ns ? new Vector3(0f, WallHeight / 2f, s * (Half + 0.5f))
                           : new Vector3(s * (Half + 0.5f), WallHeight / 2f, 0f);
            Box("Wall" + i, lp, ns ? new Vector3(size + 2f, WallHeight, 1f)
                                   : new Vector3(1f, WallHeight, size + 2f), visible: false);
        }

        Guard = guard;
        GuardSaves = Swept = 0;
        return Status();
    }

    private static void Box(string name, Vector3 local, Vector3 scale, bool visible)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        // NameToLayer returns −1 for an unknown layer, so this falls back to layer 0.
        go.layer = Mathf.Max(0, LayerMask.NameToLayer("static_solid"));
        go.transform.SetParent(_root.transform, false);
        go.transform.localPosition = local;
        go.transform.localScale = scale;
        var mr = go.GetComponent<MeshRenderer>();
        // Invisible walls and windowless runs drop only the renderer; the collider stays.
        if (!visible || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        { UnityEngine.Object.Destroy(mr); return; }
        // Clone the first floor prefab's material rather than sharing the asset itself.
        var src = new[] { "stone_floor_2x2", "stone_floor", "wood_floor" }
            .Select(n => ZNetScene.instance?.GetPrefab(n))
            .Where(pf => pf != null)
            .Select(pf => pf.GetComponentInChildren<MeshRenderer>()?.sharedMaterial)
            .FirstOrDefault(mat => mat != null);
        if (src != null)
        {
            mr.material = new Material(src);
            // ~4 m per repeat.
            mr.material.mainTextureScale = new Vector2(scale.x / 4f, scale.z / 4f);
        }
    }

    public static void Remove()
    {
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
        Guard = false;
    }

    public static object Status() => new
    {
        active = Active,
        center = Active ? new[] { Center.x, Center.y, Center.z } : null,
        half = Half,
        guard = Guard,
        guardSaves = GuardSaves,
        swept = Swept,
        you = Player.m_localPlayer != null ? new[] { Player.m_localPlayer.transform.position.x,
                                                     Player.m_localPlayer.transform.position.y,
                                                     Player.m_localPlayer.transform.position.z } : null,
        youInside = Player.m_localPlayer != null && Inside(Player.m_localPlayer.transform.position)
    };

    /// <summary>
    /// Counts as inside within a band from 40 m below the deck to 60 m above it.
    /// </summary>
    public static bool Inside(Vector3 p) => Active
        && Mathf.Abs(p.x - Center.x) <= Half + 1f
        && Mathf.Abs(p.z - Center.z) <= Half + 1f
        && p.y > Y - 40f && p.y < Y + 60f;

    /// <summary>Ground height for a point: the deck's height for a point over the
    /// deck (near its height, or with no height given), otherwise the zone system's
    /// ground height.</summary>
    public static float Ground(Vector3 p)
    {
        if (Active
            && Mathf.Abs(p.x - Center.x) <= Half - 1f
            && Mathf.Abs(p.z - Center.z) <= Half - 1f
            && (p.y > Y - 40f || p.y == 0f))
            return Y;
        return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : 0f;
    }

    /// <summary>
    /// Removes untamed non-player characters (unless <paramref name="keep"/> keeps them),
    /// item drops and ragdolls inside the arena within <paramref name="radius"/> of
    /// <paramref name="near"/>, the local player or the center. Returns the number removed.
    /// </summary>
    public static int Clear(Func<Character, bool> keep = null, Vector3? near = null, float radius = SweepRadius)
    {
        if (!Active || ZNetScene.instance == null) return 0;
        Vector3 at = near ?? (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Center);
        bool Here(Vector3 p) => Inside(p) && Utils.DistanceXZ(p, at) <= radius;
        int swept = 0;
        // Iterate over a copy, because destroying characters changes the live list.
        foreach (var c in Character.GetAllCharacters().ToList())
        {
            if (c == null || c is Player) continue;
            if (c.IsTamed()) continue;
            if (!Here(c.transform.position)) continue;
            if (keep != null && keep(c)) continue;
            Destroy(c.gameObject);
            swept++;
        }
        foreach (var item in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (item == null || !Here(item.transform.position)) continue;
            Destroy(item.gameObject);
            swept++;
        }
        foreach (var rag in UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None))
        {
            if (rag == null || !Here(rag.transform.position)) continue;
            Destroy(rag.gameObject);
            swept++;
        }
        Swept += swept;
        return swept;
    }

    /// <summary>Deletes a networked object through the scene after claiming ownership;
    /// objects without a valid network view are destroyed locally.</summary>
    private static void Destroy(GameObject go)
    {
        var nv = go.GetComponent<ZNetView>();
        // Ownership is claimed first so the scene delete goes through even for objects that
        // another peer spawned.
        if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
        else UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// Runs at most once a second: a local player who fell below the deck is carried
    /// back onto it, and while the player is inside the arena the area around them
    /// is swept.
    /// </summary>
    public static void Tick()
    {
        if (!Active || Time.time < _nextSweep) return;
        // Sweeps are throttled to one per second.
        _nextSweep = Time.time + 1f;
        var me = Player.m_localPlayer;
        if (me == null) return;
        // Only a fall inside the wall footprint, more than 3 m under the deck, is caught. A fall
        // outside the walls is left alone.
        if (Mathf.Abs(me.transform.position.x - Center.x) <= Half
            && Mathf.Abs(me.transform.position.z - Center.z) <= Half
            && me.transform.position.y < Y - 3f)
        {
            var deck = new Vector3(Center.x, Y + 0.3f, Center.z);
            // Both the rigidbody and the transform are moved so the next physics step does not
            // carry the old position back.
            me.GetComponent<Rigidbody>().position = deck;
            me.transform.position = deck;
        }
        if (Inside(me.transform.position))
        {
            Func<Character, bool> keeps = TestCommands.SimKeeps;
            Clear(keeps, radius: SweepRadius);
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    [HarmonyPrefix]
    private static void Character_ApplyDamage(Character __instance, HitData hit)
    {
        // Only the living local player is guarded. Remove() clears Guard, so the guard never
        // outlives the arena.
        if (!Guard || __instance == null || __instance != Player.m_localPlayer
            || __instance.IsDead()) return;
        // The local damage-taken rate is applied so the estimate matches what the player will
        // actually lose.
        float full = hit.GetTotalDamage() * Game.m_localDamgeTakenRate;
        float hp = __instance.GetHealth();
        float max = __instance.GetMaxHealth();
        // Only hits that would leave 1 HP or less are intercepted.
        if (hp - full > 1f) return;                        // survivable: the game resolves it
        float excess = Mathf.Max(0f, full - (max - 1f));
        // If the scaled hit would exceed max − 1, shrink it to exactly max − 1. The refill below
        // then leaves 1 HP. For example, max 100, hp 30 and full 250 give excess 151, a modifier
        // of 99/250, and a 99-point hit that brings 100 down to 1.
        if (excess > 0f && full > 0f) hit.ApplyModifier((max - 1f) / full);
        TestCommands.SimGuardRefill(max - hp, excess);
        // Health is raised to max before the hit lands, so the clamped damage above can never
        // kill.
        __instance.SetHealth(max);
        GuardSaves++;
    }
}
